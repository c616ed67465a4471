/*
 * Entity and field name constants for sales order detail records, used as string keys.
 */
namespace PMPOLineItemsCreation
{
    class OrderProducts
    {
        internal const string SALESORDERID = "salesorderid";
        /// <summary>
        /// The constant's name differs from the name of the field it holds.
        /// </summary>
        internal const string WRITEIN = "productdescription";
        internal const string ENTITYNAME = "salesorderdetail";
        internal const string PRICEPERUNIT = "priceperunit";
        internal const string PRODUCTOVERRIDEN = "isproductoverridden";
        internal const string PRODUCTID = "productid";
    }
}
