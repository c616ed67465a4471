/*
 * Sets up a Dataverse plugin that runs when a purchase order line item is created with
 * pm_fireplugin set to true. It checks the line item's inputs and picks a unit cost from one of
 * several places: the user's value, the matching order product on the purchase order's sales
 * order, or the product record. It then works out the subtotal, tax and total, copies the
 * supplier, mapped text fields and currency, and writes everything back to the record. Execute
 * runs the whole flow in a fixed order: settings, then purchase order, then order products, then
 * cost, then mapping. RetrieveOrderProducts finds the matching salesorderdetail rows, and
 * RetrieveAttrMeta lists the string columns used to check the mapping pairs.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections;
using System.Collections.Generic;

namespace PMPOLineItemsCreation
{
    /// <summary>
    /// The platform calls Execute through IPlugin. The class keeps no fields, so each run works
    /// only with the locals and services it gets from the service provider.
    /// </summary>
    public class POLineItem_Oncreation : Microsoft.Xrm.Sdk.IPlugin
    {
        /// <summary>
        /// Gets the context, an organization service and tracing from the provider, then changes
        /// the Target entity in place and saves it with one Update call. RetrieveOrderProducts and
        /// RetrieveAttrMeta are called part way through to supply lookup data.
        /// </summary>
        public void Execute(IServiceProvider serviceprovider)
        {
            ITracingService _tracingservice;
            Entity productentity = null;
            Entity POentity = null;
            Entity targetentity = null;
            EntityCollection result = null;
            EntityCollection entitycolforDefMapping = null;
            // Unit cost. Zero means no cost has been chosen yet, and the lookup chain further down
            // only runs while it stays zero.
            decimal cost = 0;
            decimal quantity = 0;
            // Stays zero when no cost is found, so the subtotal and total are written as zero in
            // that case.
            decimal totalamount = 0;
            decimal tax = 0;
            List<AttributeMetadata> attributeMetadatalist_ordprod = new List<AttributeMetadata>();
            List<AttributeMetadata> attributeMetadatalist_Lineitem = new List<AttributeMetadata>();
            // Name of an order product column that holds the default cost as Money. It is read
            // from the settings record.
            String ColumnName = string.Empty;
            // Name of an order product column that holds a lookup, which is copied to
            // pm_supplierid. It is read from the settings record.
            String defaultsupplier = string.Empty;
            // Percentage, so 8 means 8%. Zero is treated as "not given", which lets the settings
            // value fill it in.
            decimal taxrate = 0;
            IPluginExecutionContext context = (IPluginExecutionContext)serviceprovider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceprovider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs as the user in context.UserId, so every read and the final Update
            // follow that user's privileges.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            _tracingservice = (ITracingService)serviceprovider.GetService(typeof(ITracingService));
            // Only a create of pm_purchaseorderlineitem with an Entity Target is handled. The
            // message name is lowercased before the comparison.
            if (context.MessageName.ToLower() == "create" && context.InputParameters["Target"] is Entity && context.PrimaryEntityName == "pm_purchaseorderlineitem")
            {
                _tracingservice.Trace("Target is Entity,message is create,entity is pm_purchaseorderlineitem");
                targetentity = (Entity)context.InputParameters["Target"];
                // pm_fireplugin must be present, non-null and true. Otherwise the plugin returns
                // without touching anything.
                if (targetentity.Contains("pm_fireplugin") && targetentity["pm_fireplugin"] != null && (bool)targetentity["pm_fireplugin"])
                {

                    #region if isproductoverriden false retrieve product cost

                    // pm_isproductoverriden is cast without a Contains check here and in later
                    // branches, so the Target must carry it. False means a catalogue product and
                    // true means a write-in product.
                    if (!(bool)targetentity["pm_isproductoverriden"])
                    {
                        if (targetentity.Contains("pm_productid") && targetentity["pm_productid"] != null)
                        {
                            _tracingservice.Trace("POLine Item is existed Product");
                            // Only standardcost and currentcost are fetched. They serve as
                            // fallbacks when the order product gives no usable cost.
                            productentity = service.Retrieve(((EntityReference)targetentity["pm_productid"]).LogicalName, ((EntityReference)(targetentity["pm_productid"])).Id, new ColumnSet("standardcost", "currentcost"));


                        }
                        else
                        {
                            throw new InvalidPluginExecutionException("you must select any Product form Product List");
                        }

                    }

                    #endregion

                    #region if isproductoverriden true validate productname

                    // A write-in line needs a description, because RetrieveOrderProducts matches
                    // order lines on productdescription instead of productid.
                    if ((bool)targetentity["pm_isproductoverriden"])
                    {
                        if (targetentity.Contains("pm_productdescription") && targetentity["pm_productdescription"] != null)
                        {
                            _tracingservice.Trace("POLine Item is Write-In Product");

                        }
                        else
                        {
                            throw new InvalidPluginExecutionException("you must enter name for Write-In Product");
                        }

                    }

                    #endregion

                    #region validate quantity

                    // Quantity must be present and strictly positive. For example, 0 or -2 stops
                    // the create with an error, while 3 passes and later multiplies the unit cost.
                    if (targetentity.Contains("pm_quantity") && targetentity["pm_quantity"] != null)
                    {
                        quantity = (decimal)targetentity["pm_quantity"];
                        _tracingservice.Trace("quantity is:" + quantity);
                        if (quantity == 0 || quantity < 0)
                        {
                            throw new InvalidPluginExecutionException("Quantity must not zero and non-negitive");
                        }
                    }
                    else
                    {
                        throw new InvalidPluginExecutionException("Quantity must not null");
                    }

                    #endregion

                    #region user given values USER GIVEN COST,TAX RATE

                    // A tax rate typed by the user takes priority. If it is left empty or zero,
                    // the settings rate can replace it.
                    if (targetentity.Contains("pm_taxrate") && targetentity["pm_taxrate"] != null)
                    {
                        taxrate = (decimal)targetentity["pm_taxrate"];
                        _tracingservice.Trace("USER GIVEN tax rate is:" + taxrate);
                    }


                    // A non-zero cost typed by the user skips the whole cost lookup below. The
                    // same column is written back later with whatever cost is final.
                    if (targetentity.Contains("pm_extendendamount") && targetentity["pm_extendendamount"] != null)
                    {
                        cost = ((Money)targetentity["pm_extendendamount"]).Value;
                        _tracingservice.Trace("USER GIVEN tax cost is:" + cost);
                    }

                    #endregion

                    #region retrieve configurations

                    // Every settings record is read without filter or order, and only Entities[0]
                    // is used. With several records, whichever comes back first wins.
                    var config_query = new QueryExpression("pm_puchaseordersettings");
                    config_query.ColumnSet = new ColumnSet("pm_defaultcost", "pm_dfaultmappingfields", "pm_defaultsupplier", "pm_taxrate");
                    entitycolforDefMapping = service.RetrieveMultiple(config_query);
                    if (entitycolforDefMapping.Entities.Count > 0)
                    {
                        if (entitycolforDefMapping.Entities[0].Contains("pm_defaultcost") && entitycolforDefMapping.Entities[0]["pm_defaultcost"] != null)
                        {
                            // The stored text is used as a column name on salesorderdetail when
                            // reading the default cost.
                            ColumnName = (entitycolforDefMapping.Entities[0]["pm_defaultcost"]).ToString();
                            _tracingservice.Trace("default column name is:" + ColumnName);
                        }

                        if (entitycolforDefMapping.Entities[0].Contains("pm_defaultsupplier") && entitycolforDefMapping.Entities[0]["pm_defaultsupplier"] != null)
                        {
                            // The stored text is used as a column name on salesorderdetail when
                            // reading the supplier lookup.
                            defaultsupplier = (entitycolforDefMapping.Entities[0]["pm_defaultsupplier"]).ToString();

                        }

                        // The settings rate is used only when the user gave none or zero. It is
                        // also written to the Target so the saved record shows the rate that was
                        // applied.
                        if (taxrate == 0 && entitycolforDefMapping.Entities.Count > 0 && entitycolforDefMapping.Entities[0].Contains("pm_taxrate") && entitycolforDefMapping.Entities[0]["pm_taxrate"] != null)
                        {
                            taxrate = (decimal)entitycolforDefMapping.Entities[0]["pm_taxrate"];
                            _tracingservice.Trace("taxrate in configuration is:" + taxrate);
                            targetentity["pm_taxrate"] = taxrate;
                        }
                    }
                    #endregion

                    #region retrieve purchase order

                    // A purchase order is required. Its linked sales order and currency are the
                    // only columns fetched.
                    if (targetentity.Contains("pm_purchaseorderid") && targetentity["pm_purchaseorderid"] != null)
                    {
                        POentity = service.Retrieve(((EntityReference)targetentity["pm_purchaseorderid"]).LogicalName, ((EntityReference)targetentity["pm_purchaseorderid"]).Id, new ColumnSet("pm_orderid", "transactioncurrencyid"));
                    }
                    else
                    {
                        throw new InvalidPluginExecutionException("PO Line Item must be relate with Purchase Order");

                    }

                    #endregion

                    #region retrieve order product

                    // When the purchase order has no sales order, result stays null, and every
                    // order-product source of cost, supplier and mapped fields is skipped.
                    if (POentity.Contains("pm_orderid") && POentity["pm_orderid"] != null)
                    {
                        _tracingservice.Trace("Retrieving Order Products");
                        // Matching order lines are filtered by order, product or description, and
                        // the override flag. The call returns null only when the order id is
                        // empty.
                        result = RetrieveOrderProducts(targetentity, ((EntityReference)POentity["pm_orderid"]).Id, service, ColumnName);
                        _tracingservice.Trace("Retrieved products:" + result.Entities.Count);
                    }

                    #endregion

                    #region cost condition

                    // Order of preference with a settings record and a catalogue product: the
                    // order product's default-cost column if it is non-zero, then the product's
                    // standardcost, then its currentcost, then the order product's priceperunit.
                    if (cost == 0)
                    {
                        // Splits on whether a settings record exists. Without one there is no
                        // default-cost column, so the lookup uses only product costs and
                        // priceperunit.
                        if ((entitycolforDefMapping) != null && entitycolforDefMapping.Entities.Count > 0)
                        {
                            _tracingservice.Trace("purchase order settings contains record");

                            #region if isprodctoverriden false

                            if (!(bool)targetentity["pm_isproductoverriden"])
                            {
                                _tracingservice.Trace("PO Line Item is Existed Product");

                                if (targetentity.Contains("pm_purchaseorderid") && targetentity["pm_purchaseorderid"] != null)
                                {
                                    _tracingservice.Trace("retrieving Purchase Order");

                                    if (POentity != null && POentity.Contains("pm_orderid") && POentity["pm_orderid"] != null)
                                    {
                                        _tracingservice.Trace("column name in Order Product is: " + ColumnName);


                                        #region check result is null or not
                                        if (result != null)
                                        {
                                            if (result.Entities.Count > 0)
                                            {
                                                _tracingservice.Trace("Order Product is retrieved");


                                                #region if default cost contains in the result
                                                // Only the first matching order line is looked at. A
                                                // zero default cost counts as missing and falls
                                                // through to the product costs.
                                                if (result.Entities[0].Contains(ColumnName) && result.Entities[0][ColumnName] != null && ((Money)result.Entities[0][ColumnName]).Value != 0)
                                                {
                                                    _tracingservice.Trace("default cost is:" + ((Money)result.Entities[0][ColumnName]).Value);
                                                    cost = ((Money)(result.Entities[0][ColumnName])).Value;
                                                }

                                                #endregion

                                                #region if default cost not contains in the result

                                                else
                                                {
                                                    // For example, if the default column is empty,
                                                    // standardcost is 0 and currentcost is 12.50, the
                                                    // cost becomes 12.50. If both product costs are
                                                    // zero, priceperunit from the order line is used.
                                                    if (targetentity["pm_productid"] != null && productentity != null && productentity.Contains("standardcost") && productentity["standardcost"] != null && ((Money)productentity["standardcost"]).Value != 0)
                                                    {
                                                        _tracingservice.Trace("standerd cost is:" + ((Money)productentity["standardcost"]).Value);
                                                        cost = ((Money)productentity["standardcost"]).Value;
                                                    }
                                                    else if (targetentity["pm_productid"] != null && productentity != null && productentity.Contains("currentcost") && productentity["currentcost"] != null && ((Money)productentity["currentcost"]).Value != 0)
                                                    {
                                                        _tracingservice.Trace("standerd cost is:" + ((Money)productentity["currentcost"]).Value);
                                                        cost = ((Money)(productentity["currentcost"])).Value;
                                                    }
                                                    else if (result.Entities[0].Contains("priceperunit") && result.Entities[0]["priceperunit"] != null)
                                                    {
                                                        _tracingservice.Trace("price per unit is:" + ((Money)result.Entities[0]["priceperunit"]).Value);
                                                        cost = ((Money)(result.Entities[0]["priceperunit"])).Value;

                                                    }
                                                }
                                                #endregion
                                            }

                                            // With no matching order line there is no priceperunit
                                            // to fall back on, so only the product's standardcost
                                            // and then its currentcost are tried. If both are
                                            // zero, cost stays zero.
                                            if (result.Entities.Count == 0)
                                            {
                                                _tracingservice.Trace("If Lines Or Zero");

                                                if (targetentity["pm_productid"] != null && productentity != null && productentity.Contains("standardcost") && productentity["standardcost"] != null && ((Money)productentity["standardcost"]).Value != 0)
                                                    cost = ((Money)productentity["standardcost"]).Value;
                                                else if (targetentity["pm_productid"] != null && productentity != null && productentity.Contains("currentcost") && productentity["currentcost"] != null && ((Money)productentity["currentcost"]).Value != 0)
                                                    cost = ((Money)productentity["currentcost"]).Value;
                                            }
                                        }
                                        else
                                        {
                                            // Reached when no query was run because the order id
                                            // was empty. The same product-only fallback applies.
                                            if (targetentity["pm_productid"] != null && productentity != null && productentity.Contains("standardcost") && productentity["standardcost"] != null && ((Money)productentity["standardcost"]).Value != 0)
                                                cost = ((Money)productentity["standardcost"]).Value;
                                            else if (targetentity["pm_productid"] != null && productentity != null && productentity.Contains("currentcost") && productentity["currentcost"] != null && ((Money)(productentity["currentcost"])).Value != 0)
                                                cost = ((Money)(productentity["currentcost"])).Value;

                                            _tracingservice.Trace("Cost Of The Product Is:" + cost);
                                        }
                                        #endregion
                                    }
                                    else
                                    {
                                        // Reached when the purchase order has no sales order. The
                                        // fallback is the product's costs only.
                                        if (targetentity["pm_productid"] != null && productentity != null && productentity.Contains("standardcost") && productentity["standardcost"] != null && ((Money)productentity["standardcost"]).Value != 0)
                                            cost = ((Money)productentity["standardcost"]).Value;
                                        else if (targetentity["pm_productid"] != null && productentity != null && productentity.Contains("currentcost") && productentity["currentcost"] != null && ((Money)productentity["currentcost"]).Value != 0)
                                            cost = ((Money)productentity["currentcost"]).Value;
                                        _tracingservice.Trace("Cost Of The Product Is:" + cost);


                                    }

                                }
                            }


                            #endregion

                            #region if isprodctoverriden true

                            else
                            {
                                // Write-in lines have no product record, so the cost comes only
                                // from the matching order line: its default-cost column if
                                // non-zero, otherwise its priceperunit.
                                if ((bool)targetentity["pm_isproductoverriden"])
                                {
                                    _tracingservice.Trace("PO Line Item is write-in product");

                                    #region if write-in product contains default cost
                                    if (result != null && result.Entities.Count > 0)
                                    {
                                        if (result.Entities[0].Contains(ColumnName) && result.Entities[0][ColumnName] != null && ((Money)result.Entities[0][ColumnName]).Value != 0)
                                        {
                                            _tracingservice.Trace("default cost is:" + ((Money)result.Entities[0][ColumnName]).Value);
                                            cost = ((Money)(result.Entities[0][ColumnName])).Value;
                                        }

                                        #endregion

                                        #region else
                                        else if (result.Entities[0].Contains("priceperunit") && result.Entities[0]["priceperunit"] != null)
                                        {
                                            _tracingservice.Trace("price per unit is:" + ((Money)(result.Entities[0]["priceperunit"])).Value);
                                            cost = ((Money)(result.Entities[0]["priceperunit"])).Value;
                                        }

                                        #endregion

                                    }

                                    // A query that ran but found no matching write-in line leaves
                                    // the cost at zero.
                                    if (result != null && result.Entities.Count == 0)
                                    {
                                        cost = 0;
                                    }

                                }
                            }

                            #endregion
                        }
                        else
                        {
                            // Without settings, ColumnName is empty, so the default-cost column is
                            // never consulted.
                            _tracingservice.Trace("no records in Purchase Order Settings record");

                            #region if isproducted overridden false

                            // Catalogue product without settings: standardcost, then currentcost,
                            // then the first order line's priceperunit.
                            if (!(bool)targetentity["pm_isproductoverriden"])
                            {

                                if (productentity != null && productentity.Contains("standardcost") && productentity["standardcost"] != null && targetentity["pm_productid"] != null && ((Money)productentity["standardcost"]).Value != 0)
                                {
                                    _tracingservice.Trace("standerd cost is:" + ((Money)productentity["standardcost"]).Value);
                                    cost = ((Money)productentity["standardcost"]).Value;
                                }
                                else if (targetentity["pm_productid"] != null && productentity != null && productentity.Contains("currentcost") && productentity["currentcost"] != null && ((Money)productentity["currentcost"]).Value != 0)
                                {
                                    _tracingservice.Trace("standerd cost is:" + ((Money)productentity["currentcost"]).Value);
                                    cost = ((Money)(productentity["currentcost"])).Value;
                                }
                                else if (result != null && result.Entities.Count > 0 && result.Entities[0].Contains("priceperunit") && result.Entities[0]["priceperunit"] != null)
                                {
                                    _tracingservice.Trace("price per unit is:" + ((Money)(result.Entities[0]["priceperunit"])).Value);
                                    cost = ((Money)(result.Entities[0]["priceperunit"])).Value;
                                }
                            }

                            #endregion

                            #region if isproducted overridden true
                            else if ((bool)targetentity["pm_isproductoverriden"])
                            {
                                // Write-in without settings: only the first matching order line's
                                // priceperunit can give a cost.
                                if (result != null && result.Entities.Count > 0 && result.Entities[0].Contains("priceperunit") && result.Entities[0]["priceperunit"] != null)
                                {
                                    _tracingservice.Trace("price per unit is:" + ((Money)(result.Entities[0]["priceperunit"])).Value);
                                    cost = ((Money)(result.Entities[0]["priceperunit"])).Value;

                                }
                            }

                            #endregion

                        }
                    }
                    #endregion


                    // The lookup stored in the order product column named by the settings is
                    // copied as a new EntityReference with the same logical name and id. This
                    // happens only when that column holds a value.
                    if (result != null && result.Entities.Count > 0 && result.Entities[0].Contains(defaultsupplier) && result.Entities[0][defaultsupplier] != null)
                    {
                        //when the default supplier contains a value
                        targetentity["pm_supplierid"] = new EntityReference(((EntityReference)result.Entities[0][defaultsupplier]).LogicalName, ((EntityReference)result.Entities[0][defaultsupplier]).Id);
                    }

                    if (targetentity.Contains("pm_productid") && targetentity["pm_productid"] != null)
                    {
                        // The line item's name is taken from the Name carried on the product
                        // reference in the Target. Write-in lines without pm_productid keep their
                        // own name.
                        targetentity["pm_name"] = ((EntityReference)targetentity["pm_productid"]).Name;
                        _tracingservice.Trace(((EntityReference)targetentity["pm_productid"]).Name);
                    }

                    // The chosen unit cost is always written back, even when it is zero.
                    targetentity["pm_extendendamount"] = new Money(cost);
                    if (cost != 0)
                    {
                        // Worked example: cost 25 and quantity 4 give 100. With a tax rate of 8,
                        // tax is 8 / 100 * 100 = 8. The result is subtotal 100, pm_tax 8 and total
                        // 108. All of this is decimal arithmetic.
                        totalamount = cost * quantity;
                        targetentity["pm_totalamount"] = new Money(totalamount);

                        if (taxrate != 0)
                        {
                            tax = taxrate / 100 * totalamount;
                            targetentity["pm_tax"] = new Money(tax);
                            _tracingservice.Trace("caliculated tax is:" + tax);
                        }
                    }

                    // When the cost is zero, the subtotal and total are both written as zero and
                    // pm_tax is not set. The total written here includes the tax and replaces the
                    // earlier tax-free value.
                    targetentity["pm_subtotal"] = new Money(totalamount);
                    targetentity["pm_totalamount"] = new Money(totalamount + tax);

                    #region retrieving default mapping

                    _tracingservice.Trace("retrieving default mappings");
                    // The settings hold semicolon-separated pairs of the form
                    // orderproductcolumn:lineitemcolumn. For example, "a:b;c:d" splits into two
                    // entries. Empty segments, such as one after a trailing semicolon, are skipped
                    // below.
                    var defaultmappedstringfields = new string[] { };
                    int isordprodfindable = 0;
                    int islitmfindable = 0;
                    ArrayList list = new ArrayList();
                    if (entitycolforDefMapping.Entities.Count > 0)
                    {
                        if (entitycolforDefMapping.Entities[0].Contains("pm_dfaultmappingfields") && entitycolforDefMapping.Entities[0]["pm_dfaultmappingfields"] != null)
                        {
                            defaultmappedstringfields = ((entitycolforDefMapping.Entities[0]["pm_dfaultmappingfields"]).ToString()).Split(';');
                            _tracingservice.Trace("default mapped field count:" + defaultmappedstringfields.Length);
                        }
                    }

                    // Only top-level string columns of each entity are listed, so a pair passes
                    // only when both sides are string columns.
                    attributeMetadatalist_ordprod = RetrieveAttrMeta("salesorderdetail", service);
                    attributeMetadatalist_Lineitem = RetrieveAttrMeta("pm_purchaseorderlineitem", service);
                    _tracingservice.Trace("meta order product string field count:" + attributeMetadatalist_ordprod.Count + "\t line item field count:" + attributeMetadatalist_Lineitem.Count);

                    // Each pair goes through two checks: the left name must be an order product
                    // string column and the right name a line item string column. Only pairs that
                    // pass both are added to list. Unknown names are traced and left out.
                    if (entitycolforDefMapping.Entities.Count > 0 && entitycolforDefMapping.Entities[0].Contains("pm_dfaultmappingfields"))
                    {
                        if (defaultmappedstringfields.Length > 0)
                        {
                            for (int i = 0; i < defaultmappedstringfields.Length; i++)
                            {
                                if (defaultmappedstringfields[i] != string.Empty)
                                {
                                    for (int j = 0; j < attributeMetadatalist_ordprod.Count; j++)
                                    {
                                        // The flag is reset on every pass and the loop breaks on a
                                        // match, so after the loop it is non-zero only when the
                                        // left name was found.
                                        isordprodfindable = 0;
                                        if (attributeMetadatalist_ordprod[j].LogicalName == (defaultmappedstringfields[i].Split(':')[0]))
                                        {
                                            isordprodfindable++;
                                            break;
                                        }
                                    }
                                    if (isordprodfindable == 0)
                                        _tracingservice.Trace("default order product field:" + defaultmappedstringfields[i].Split(':')[0] + " not exist");
                                    else
                                    {
                                        // An entry whose left name matched but which has no ':'
                                        // makes Split(':')[1] throw IndexOutOfRangeException, and
                                        // the create fails.
                                        for (int j = 0; j < attributeMetadatalist_Lineitem.Count; j++)
                                        {
                                            islitmfindable = 0;

                                            if (attributeMetadatalist_Lineitem[j].LogicalName == (defaultmappedstringfields[i].Split(':')[1]))
                                            {
                                                islitmfindable++;
                                                list.Add(defaultmappedstringfields[i]);
                                                break;
                                            }
                                        }
                                        if (islitmfindable == 0)
                                            _tracingservice.Trace("default order product field:" + defaultmappedstringfields[i].Split(':')[1] + " not exist");
                                    }
                                }
                            }
                        }
                    }
                    // Mapped values are copied only from the first matching order line, and only
                    // when that line holds a non-null value. Target columns with no source value
                    // keep what the user entered.
                    if (result != null && result.Entities.Count > 0 && list.Count > 0)
                    {
                        _tracingservice.Trace("Retrieved products:" + result.Entities.Count);
                        _tracingservice.Trace("default order mapped field count:" + list.Count);
                        for (int p = 0; p < list.Count; p++)
                        {
                            _tracingservice.Trace("default order mapped field :" + list[p]);

                            string product = list[p].ToString().Split(':')[0];
                            string lineitem = list[p].ToString().Split(':')[1];

                            if (result.Entities[0].Contains(product) && result.Entities[0][product] != null)
                            {
                                // The column value is copied as stored. Both columns were checked
                                // as string type, so no conversion is done.
                                targetentity[lineitem] = result.Entities[0][product];
                            }

                            _tracingservice.Trace(p + ":prod -" + product + ":linitm -" + lineitem);
                        }
                    }



                    #endregion

                    // The line item takes its currency from the purchase order whenever the order
                    // has one.
                    if (POentity.Contains("transactioncurrencyid") && POentity["transactioncurrencyid"] != null)
                        targetentity["transactioncurrencyid"] = new EntityReference(((EntityReference)POentity["transactioncurrencyid"]).LogicalName, ((EntityReference)POentity["transactioncurrencyid"]).Id);

                    // Every change made above is saved with a single Update addressed by the
                    // Target's Id, so the record must already exist when this runs.
                    service.Update(targetentity);
                    _tracingservice.Trace("P/O Line Item successfully updated");
                }
            }
        }
        /// <summary>
        /// Asks for the entity's attribute metadata through RetrieveEntityRequest. It keeps only
        /// String attributes whose AttributeOf is null, which leaves out columns that belong to
        /// another attribute. Returns an empty list when service is null.
        /// </summary>
        private List<AttributeMetadata> RetrieveAttrMeta(string logicalName, IOrganizationService service)
        {
            var attrmetadatalist = new List<AttributeMetadata>();
            if (service != null)
            {
                var entityRequest = new RetrieveEntityRequest
                {
                    EntityFilters = EntityFilters.Attributes,
                    LogicalName = logicalName
                };
                var entityResponse = (RetrieveEntityResponse)service.Execute(entityRequest);
                EntityMetadata metadataEntity = entityResponse.EntityMetadata;
                AttributeMetadata[] attributeMetadatas = metadataEntity.Attributes;
                if (attributeMetadatas.Length > 0)
                {
                    for (int i = 0; i < attributeMetadatas.Length; i++)
                    {
                        if (attributeMetadatas[i].AttributeOf == null && attributeMetadatas[i].AttributeType == AttributeTypeCode.String)
                        {
                            attrmetadatalist.Add(attributeMetadatas[i]);
                        }
                    }
                }
            }
            return attrmetadatalist;
        }
        /// <summary>
        /// Builds an AND filter with three conditions: the order line's isproductoverridden equals
        /// the line item's flag, productid equals the chosen product (or productdescription equals
        /// the write-in description), and salesorderid equals the order. All columns are read.
        /// </summary>
        private EntityCollection RetrieveOrderProducts(Entity TargetEntity, Guid OrderId, IOrganizationService service, string columnName)
        {
            ConditionExpression condition1 = null;
            ConditionExpression condition2 = null;
            ConditionExpression condition3 = null;
            EntityCollection entcol = null;
            var query = new QueryExpression("salesorderdetail");
            // All columns are requested because the cost, supplier and mapped column names come
            // from settings at run time and cannot be listed in advance.
            query.ColumnSet = new ColumnSet(true);
            if (TargetEntity.Contains("pm_isproductoverriden") && TargetEntity["pm_isproductoverriden"] != null)
            {
                // Only written when the flag is present, but the next check casts the flag without
                // a Contains check, so the Target must carry it anyway.
                condition1 = new ConditionExpression("isproductoverridden", ConditionOperator.Equal, (bool)TargetEntity["pm_isproductoverriden"]);
            }

            if (!(bool)TargetEntity["pm_isproductoverriden"])
            {
                condition2 = new ConditionExpression("productid", ConditionOperator.Equal, ((EntityReference)TargetEntity["pm_productid"]).Id);
            }

            else if ((bool)TargetEntity["pm_isproductoverriden"])
            {
                condition2 = new ConditionExpression("productdescription", ConditionOperator.Equal, ((TargetEntity["pm_productdescription"]).ToString()));

            }
            // An empty order id leaves condition3 null, so no query runs and the method returns
            // null. Callers treat that as "no order lines".
            if (OrderId != Guid.Empty)
            {
                condition3 = new ConditionExpression("salesorderid", ConditionOperator.Equal, OrderId);
            }

            // condition2 is set on both branches above, so in practice whether the query runs
            // depends only on the order id.
            if (condition2 != null && condition3 != null)
            {
                var FilterExpression = new FilterExpression();
                FilterExpression.AddCondition(condition1);
                FilterExpression.AddCondition(condition2);
                FilterExpression.AddCondition(condition3);
                FilterExpression.FilterOperator = LogicalOperator.And;
                query.Criteria = FilterExpression;
                entcol = (service.RetrieveMultiple(query));
            }

            return entcol;
        }
    }

}
