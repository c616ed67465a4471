/*
 * Field name constants for a product's standard and current cost.
 */
namespace PMPOLineItemsCreation
{
    class Products
    {
        internal const string STANDERDCOST= "standardcost";
        internal const string CURRENTCOST = "currentcost";

    }
}
