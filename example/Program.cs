/*
 * Drives both purchase-order plug-ins end to end against an in-memory organization service that
 * loads its metadata from schema.xml. Main seeds a currency, a supplier, two products, a sales
 * order with three lines, a purchase order and a settings record. It then creates three
 * purchase-order lines, tries one with zero quantity, changes one line's amounts and deletes
 * another. Every plug-in call goes through PluginExecution.Run on a record the service already
 * holds. Print lists the purchase order's lines and totals after each step, so the output shows
 * how each step moved the totals.
 */
using System;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OrganizationStandIn;
using PMPOLineItemsCreation;
using PoSalesTax_PurchaseManager;

namespace Example
{
    /// <summary>
    /// Does the organization's part around both plug-ins: seeds the records they read, then creates,
    /// changes and deletes purchase-order lines in the order the README's registration gives.
    /// </summary>
    class Program
    {
        static void Main()
        {
            // schema.xml is read from the build output folder. The service answers
            // RetrieveEntityRequest from it, and a request for an entity the file does not list
            // throws KeyNotFoundException.
            var service = new InMemoryOrganizationService(Path.Combine(AppContext.BaseDirectory, "schema.xml"));
            var currency = Store(service, new Entity("transactioncurrency") { ["currencyname"] = "US Dollar" });
            var supplier = Store(service, new Entity("account") { ["name"] = "Acme Supplies" });
            // The two products keep their cost in different columns, standardcost and currentcost.
            // The pricing tests expect standardcost, then currentcost, then the order line's
            // priceperunit to be used when the configured cost is zero.
            var bolts = Store(service, new Entity("product") { ["name"] = "Steel bolts", ["standardcost"] = new Money(12.50m) });
            var nuts = Store(service, new Entity("product") { ["name"] = "Hex nuts", ["currentcost"] = new Money(7.25m) });
            var order = Store(service, new Entity("salesorder") { ["name"] = "SO-1001" });
            // Bolts' order line carries pm_unitcost 11, the column the settings name as cost. The
            // pricing test with these same numbers expects 11 × 4 = 44 subtotal, 8% tax 3.52 and
            // total 47.52.
            Store(service, new Entity("salesorderdetail") { ["salesorderid"] = order, ["productid"] = bolts, ["isproductoverridden"] = false, ["priceperunit"] = new Money(20m), ["pm_unitcost"] = new Money(11m), ["pm_vendorid"] = supplier });
            Store(service, new Entity("salesorderdetail") { ["salesorderid"] = order, ["productid"] = nuts, ["isproductoverridden"] = false, ["priceperunit"] = new Money(9m), ["pm_vendorid"] = supplier });
            // A write-in order line has no productid. Its description equals the name of the
            // write-in line created below, and the pricing tests price a write-in from the order
            // line with the same description: 40 × 2 = 80 plus 8% gives 86.40.
            Store(service, new Entity("salesorderdetail") { ["salesorderid"] = order, ["isproductoverridden"] = true, ["productdescription"] = "Installation service", ["priceperunit"] = new Money(40m), ["pm_vendorid"] = supplier });
            var purchaseOrder = Store(service, new Entity("pm_purchaseorder") { ["pm_orderid"] = order, ["transactioncurrencyid"] = currency });
            // Settings name columns by their logical names: pm_defaultcost and pm_defaultsupplier
            // point at order-line columns. The mapping is source:target pairs, each ended by ';',
            // here copying productdescription to pm_name, and pm_taxrate is a percent.
            Store(service, new Entity("pm_puchaseordersettings") { ["pm_defaultcost"] = "pm_unitcost", ["pm_defaultsupplier"] = "pm_vendorid", ["pm_dfaultmappingfields"] = "productdescription:pm_name;", ["pm_taxrate"] = 8m });

            CreateLine(service, purchaseOrder, "Steel bolts", bolts, 4m);
            var nutsLine = CreateLine(service, purchaseOrder, "Hex nuts", nuts, 10m);
            var serviceLine = CreateLine(service, purchaseOrder, "Installation service", null, 2m);

            Console.WriteLine("== Create a line with quantity 0");
            // The line is stored before the plug-in runs, as for the other lines. The pricing
            // tests expect zero quantity to throw InvalidPluginExecutionException.
            var refused = new Entity("pm_purchaseorderlineitem") { ["pm_productid"] = bolts, ["pm_isproductoverriden"] = false, ["pm_quantity"] = 0m, ["pm_purchaseorderid"] = purchaseOrder, ["pm_fireplugin"] = true };
            refused.Id = service.Create(refused);
            try
            {
                PluginExecution.Run(new POLineItem_Oncreation(), service, "Create", refused);
            }
            catch (InvalidPluginExecutionException e)
            {
                Console.WriteLine("refused: " + e.Message);
                // The refused line is deleted again to keep it out of the listing. Only this
                // exception type is caught; any other ends Main with the line still stored.
                service.Delete(refused.LogicalName, refused.Id);
            }
            Print(service, purchaseOrder);

            Console.WriteLine("== Update the nuts line's amounts");
            // Only PoSalesTax runs for Update here, so the change carries its own amounts:
            // subtotal 60 with 8% gives 4.80 tax and 64.80 total.
            var change = new Entity("pm_purchaseorderlineitem", nutsLine.Id) { ["pm_subtotal"] = new Money(60m), ["pm_tax"] = new Money(4.80m), ["pm_totalamount"] = new Money(64.80m) };
            // PoSalesTax runs while the store still holds the line's old amounts. The totals tests
            // expect it to swap those for the incoming ones, and the store takes the change only
            // afterwards.
            PluginExecution.Run(new PoSalesTax(), service, "Update", change);
            service.Update(change);
            Print(service, purchaseOrder);

            Console.WriteLine("== Delete the installation service line");
            // The pre-image must be read while the line still exists, since Retrieve throws for a
            // deleted record. It carries the amounts to take off and the purchase order they
            // belong to.
            var image = service.Retrieve(serviceLine.LogicalName, serviceLine.Id, new ColumnSet("pm_tax", "pm_totalamount", "pm_subtotal", "pm_purchaseorderid"));
            // Delete's target is a reference rather than an entity, and the image goes under
            // PoLine_TaxImg, the name the totals tests use as well.
            PluginExecution.Run(new PoSalesTax(), service, "Delete", serviceLine, "PoLine_TaxImg", image);
            service.Delete(serviceLine.LogicalName, serviceLine.Id);
            Print(service, purchaseOrder);
        }

        /// <summary>
        /// Stores a new line, a write-in of that name when no product is given, then runs both Create
        /// steps on it, as the organization does.
        /// </summary>
        static EntityReference CreateLine(IOrganizationService service, EntityReference purchaseOrder, string name, EntityReference product, decimal quantity)
        {
            Console.WriteLine("== Create a line for " + name);
            // A line counts as a write-in when no product is given. pm_fireplugin must be true, as
            // the pricing tests expect a line without it to be left unpriced.
            var line = new Entity("pm_purchaseorderlineitem") { ["pm_isproductoverriden"] = product == null, ["pm_quantity"] = quantity, ["pm_purchaseorderid"] = purchaseOrder, ["pm_fireplugin"] = true };
            if (product != null)
            {
                // The reference carries the display name. When the matched order line has no
                // productdescription, the pricing tests expect pm_name to take this Name.
                line["pm_productid"] = new EntityReference(product.LogicalName, product.Id) { Name = name };
            }
            else
            {
                line["pm_productdescription"] = name;
            }
            // The line is stored first because the totals are expected to be summed over stored
            // lines, this one included.
            line.Id = service.Create(line);
            // Pricing runs before PoSalesTax, so the amounts it writes to the stored line are in
            // place when the totals are summed.
            PluginExecution.Run(new POLineItem_Oncreation(), service, "Create", line);
            PluginExecution.Run(new PoSalesTax(), service, "Create", line);
            Print(service, purchaseOrder);
            return line.ToEntityReference();
        }

        /// <summary>
        /// Returns a reference with the id the service assigns, which the seeded records then use
        /// as lookups.
        /// </summary>
        static EntityReference Store(IOrganizationService service, Entity entity)
        {
            return new EntityReference(entity.LogicalName, service.Create(entity));
        }

        static void Print(IOrganizationService service, EntityReference purchaseOrder)
        {
            var query = new QueryExpression("pm_purchaseorderlineitem") { ColumnSet = new ColumnSet(true) };
            // The lookup is filtered by the purchase order's Guid; the in-memory service compares
            // a stored EntityReference by its Id.
            query.Criteria.AddCondition("pm_purchaseorderid", ConditionOperator.Equal, purchaseOrder.Id);
            foreach (var line in service.RetrieveMultiple(query).Entities)
            {
                var supplier = line.GetAttributeValue<EntityReference>("pm_supplierid");
                // Missing amounts print blank through ?.Value. The supplier's name costs one extra
                // Retrieve per line.
                Console.WriteLine("  line {0,-22} cost {1,6} x {2,3} subtotal {3,7} tax {4,6} total {5,7} supplier {6}",
                    line.GetAttributeValue<string>("pm_name"), line.GetAttributeValue<Money>("pm_extendendamount")?.Value, line.GetAttributeValue<decimal?>("pm_quantity"),
                    line.GetAttributeValue<Money>("pm_subtotal")?.Value, line.GetAttributeValue<Money>("pm_tax")?.Value, line.GetAttributeValue<Money>("pm_totalamount")?.Value,
                    supplier == null ? null : service.Retrieve(supplier.LogicalName, supplier.Id, new ColumnSet("name"))["name"]);
            }
            // Totals are read back from the purchase order, where PoSalesTax keeps them, rather
            // than summed from the lines here.
            var totals = service.Retrieve(purchaseOrder.LogicalName, purchaseOrder.Id, new ColumnSet("pm_subtotal", "pm_totaltax", "pm_totalamount"));
            Console.WriteLine("  purchase order subtotal {0} tax {1} total {2}",
                totals.GetAttributeValue<Money>("pm_subtotal")?.Value, totals.GetAttributeValue<Money>("pm_totaltax")?.Value, totals.GetAttributeValue<Money>("pm_totalamount")?.Value);
        }
    }
}
