/*
 * Entity and field name constants for purchase order line item records, so code can read and write
 * those fields through one shared name.
 */
namespace PMPOLineItemsCreation
{
    class POLineItem
    {
        internal const string ENTITYNAME = "pm_purchaseorderlineitem";
        internal const string PRODUCTID = "pm_productid";
        internal const string EXTENDEDAMOUNT = "pm_extendendamount";
        /// <summary>
        /// Unlike the other fields here, this value has no pm_ prefix and matches
        /// Products.STANDERDCOST.
        /// </summary>
        internal const string STANDERDCOST = "standardcost";
        internal const string NAME = "pm_name";
        internal const string SUPPLIIER = "pm_supplierid";
        internal const string QUANTITY = "pm_quantity";
        internal const string TAX = "pm_tax";
        internal const string TAXRATE = "pm_taxrate";
        internal const string PURCHASEORDERID = "pm_purchaseorderid";
        internal const string PRODUCTOVERRIDEN = "pm_isproductoverriden";
        internal const string SUBTOTAL = "pm_subtotal";
        internal const string TOTALAMOUNT = "pm_totalamount";
        internal const string WRITEIN = "pm_productdescription";
        /// <summary>
        /// Shares its value with PurchaseOrder.ORDERID.
        /// </summary>
        internal const string ORDERID = "pm_orderid";

    }
}
