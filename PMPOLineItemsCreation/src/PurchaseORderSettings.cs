/*
 * Entity and field name constants for purchase order settings: default cost, mappings, supplier
 * and tax rate.
 */
namespace PMPOLineItemsCreation
{
    class PurchaseORderSettings
    {
        internal const string ENTITYNAME = "pm_puchaseordersettings";
        internal const string DEFAULTCOST = "pm_defaultcost";
        internal const string DEFAULMAPPINGS = "pm_dfaultmappingfields";
        internal const string DEFAULTSUPPLIER = "pm_defaultsupplier";
        internal const string TAXRATE = "pm_taxrate";
    }
}
