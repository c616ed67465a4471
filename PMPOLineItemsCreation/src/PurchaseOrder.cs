/*
 * Field name constant for the order field on purchase orders.
 */
namespace PMPOLineItemsCreation
{
    class PurchaseOrder
    {
        internal const string ORDERID = "pm_orderid";
    }

}
