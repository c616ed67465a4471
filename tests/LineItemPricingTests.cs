/*
 * Checks how POLineItem_Oncreation prices a new purchase-order line: which cost it takes from the
 * order line or the product, and how subtotal, tax and total follow from quantity and tax rate. It
 * also checks what supplier, currency and mapped name the line gets, and which incomplete lines
 * are refused. Each test seeds settings, products and sales-order lines in its own in-memory
 * service. It then stores a line, runs the Create step through Create and asserts on the record
 * read back.
 */
using System;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OrganizationStandIn;
using PMPOLineItemsCreation;
using Xunit;

namespace PurchaseManager.Tests
{
    /// <summary>
    /// POLineItem_Oncreation run on stored lines in the organization stand-in, as its Create step.
    /// </summary>
    public class LineItemPricingTests
    {
        private readonly InMemoryOrganizationService service = new InMemoryOrganizationService(Path.Combine(AppContext.BaseDirectory, "schema.xml"));
        /// <summary>
        /// Every line here belongs to one purchase order, which points at the sales order that
        /// OrderLine adds lines to and at the currency expected on each line.
        /// </summary>
        private readonly EntityReference currency, supplier, order, purchaseOrder;

        public LineItemPricingTests()
        {
            currency = Store(new Entity("transactioncurrency"));
            supplier = Store(new Entity("account"));
            order = Store(new Entity("salesorder"));
            purchaseOrder = Store(new Entity("pm_purchaseorder") { ["pm_orderid"] = order, ["transactioncurrencyid"] = currency });
        }

        [Fact]
        public void PricesCatalogueProductFromConfiguredColumn()
        {
            Settings("productdescription:pm_name;");
            var product = Product(12.50m, 0m);
            OrderLine(product, 11m, 20m);

            var line = Create(Line(product, 4m));

            // Cost comes from the order line's pm_unitcost, the configured column, and
            // standardcost 12.50 is passed over: 11 × 4 = 44 subtotal, 8% gives 3.52 tax and 47.52
            // total.
            Assert.Equal(11m, Amount(line, "pm_extendendamount"));
            Assert.Equal(44m, Amount(line, "pm_subtotal"));
            Assert.Equal(3.52m, Amount(line, "pm_tax"));
            Assert.Equal(8m, line["pm_taxrate"]);
            Assert.Equal(47.52m, Amount(line, "pm_totalamount"));
            // The order line has no description, so pm_name stays the Name that Line gives the
            // product lookup.
            Assert.Equal("Bolts", line["pm_name"]);
            // The supplier comes from the order line's pm_vendorid and the currency from the
            // purchase order.
            Assert.Equal(supplier.Id, line.GetAttributeValue<EntityReference>("pm_supplierid").Id);
            Assert.Equal(currency.Id, line.GetAttributeValue<EntityReference>("transactioncurrencyid").Id);
        }

        [Fact]
        public void PricesWriteInFromOrderLineWithSameDescription()
        {
            Settings(null);
            // Both order lines have unit cost 0 and no product, so the price must come from the
            // one whose description matches: 40, not 99.
            OrderLine(null, 0m, 99m, "Other service");
            OrderLine(null, 0m, 40m, "Installation");

            var line = Create(new Entity("pm_purchaseorderlineitem") { ["pm_isproductoverriden"] = true, ["pm_productdescription"] = "Installation", ["pm_quantity"] = 2m, ["pm_purchaseorderid"] = purchaseOrder, ["pm_fireplugin"] = true });

            Assert.Equal(40m, Amount(line, "pm_extendendamount"));
            // 40 × 2 = 80, plus 8% tax 6.40, gives 86.40.
            Assert.Equal(86.40m, Amount(line, "pm_totalamount"));
        }

        [Fact]
        public void MappingCopiesStringFieldsFromOrderLine()
        {
            Settings("productdescription:pm_name;");
            var product = Product(12.50m, 0m);
            OrderLine(product, 11m, 20m, "Bolts, zinc plated");

            // With a description on the order line, the mapping overwrites the lookup name Bolts.
            Assert.Equal("Bolts, zinc plated", Create(Line(product, 4m))["pm_name"]);
        }

        /// <summary>
        /// The configured pm_unitcost is 0 on every row. Cost falls to standardcost, then to
        /// currentcost when that is 0 too, then to the order line's priceperunit, so the rows give
        /// 5, 6 and 7.
        /// </summary>
        [Theory]
        [InlineData(5, 6, 7, 5)]
        [InlineData(0, 6, 7, 6)]
        [InlineData(0, 0, 7, 7)]
        public void CatalogueCostFallsBackWhenConfiguredColumnIsZero(int standardCost, int currentCost, int pricePerUnit, int expected)
        {
            Settings(null);
            var product = Product(standardCost, currentCost);
            OrderLine(product, 0m, pricePerUnit);

            Assert.Equal(expected, Amount(Create(Line(product, 1m)), "pm_extendendamount"));
        }

        [Fact]
        public void WithoutSettingsCostsFromProductAndAddsNoTaxOrSupplier()
        {
            // With no settings record, cost is standardcost 5 despite the order line's 11. 5 × 2 =
            // 10, and the total equals the subtotal because neither tax nor supplier is set.
            var product = Product(5m, 6m);
            OrderLine(product, 11m, 20m);

            var line = Create(Line(product, 2m));

            Assert.Equal(10m, Amount(line, "pm_totalamount"));
            Assert.False(line.Contains("pm_tax"));
            Assert.False(line.Contains("pm_supplierid"));
        }

        [Fact]
        public void WithoutMatchingOrderLineCostsFromProductOnly()
        {
            Settings(null);
            var product = Product(5m, 6m);
            // The only order line is for another product, so nothing matches: the cost is
            // standardcost 5 and no supplier is taken.
            OrderLine(Product(1m, 1m), 11m, 20m);

            var line = Create(Line(product, 2m));

            Assert.Equal(5m, Amount(line, "pm_extendendamount"));
            Assert.False(line.Contains("pm_supplierid"));
        }

        [Fact]
        public void UserGivenCostAndTaxRateAreKept()
        {
            Settings(null);
            var product = Product(5m, 6m);
            OrderLine(product, 11m, 20m);
            var given = Line(product, 2m);
            // Given values win over settings and order line: 3 × 2 = 6, and 10% gives 0.6 instead
            // of the configured 8%.
            given["pm_extendendamount"] = new Money(3m);
            given["pm_taxrate"] = 10m;

            var line = Create(given);

            Assert.Equal(6m, Amount(line, "pm_subtotal"));
            Assert.Equal(0.6m, Amount(line, "pm_tax"));
            Assert.Equal(10m, line["pm_taxrate"]);
        }

        [Fact]
        public void MappingDropsPairsThatNameNoStringAttribute()
        {
            // pm_unitcost holds Money and pm_quantity a decimal, so neither pair joins two
            // strings. Both pairs are expected to be skipped, leaving pm_name as Bolts and
            // quantity at 4.
            Settings("pm_unitcost:pm_name;productdescription:pm_quantity;");
            var product = Product(12.50m, 0m);
            OrderLine(product, 11m, 20m, "Bolts, zinc plated");

            var line = Create(Line(product, 4m));

            Assert.Equal("Bolts", line["pm_name"]);
            Assert.Equal(4m, line["pm_quantity"]);
        }

        [Fact]
        public void LineWithoutFirePluginIsLeftAsStored()
        {
            Settings(null);
            var product = Product(12.50m, 0m);
            var given = Line(product, 4m);
            // No order line is stored, and with pm_fireplugin false the line is expected to get no
            // cost at all.
            given["pm_fireplugin"] = false;

            Assert.False(Create(given).Contains("pm_extendendamount"));
        }

        /// <summary>
        /// Each row starts from a valid catalogue line and breaks one attribute: null removes it,
        /// anything else overwrites it. The message must match exactly.
        /// </summary>
        [Theory]
        [InlineData("pm_productid", null, "you must select any Product form Product List")]
        [InlineData("pm_isproductoverriden", true, "you must enter name for Write-In Product")]
        [InlineData("pm_quantity", null, "Quantity must not null")]
        [InlineData("pm_quantity", 0, "Quantity must not zero and non-negitive")]
        [InlineData("pm_quantity", -1, "Quantity must not zero and non-negitive")]
        [InlineData("pm_purchaseorderid", null, "PO Line Item must be relate with Purchase Order")]
        public void RefusesIncompleteLine(string attribute, object value, string message)
        {
            Settings(null);
            var line = Line(Product(12.50m, 0m), 4m);
            if (value == null)
            {
                line.Attributes.Remove(attribute);
            }
            else
            {
                // Attribute arguments can't be decimals, so ints are turned into decimals here to
                // match how pm_quantity is stored.
                line[attribute] = value is int number ? (decimal)number : value;
            }

            Assert.Equal(message, Assert.Throws<InvalidPluginExecutionException>(() => Create(line)).Message);
        }

        private EntityReference Store(Entity entity)
        {
            return new EntityReference(entity.LogicalName, service.Create(entity));
        }

        /// <summary>
        /// Each call adds another settings record. A test calls it at most once, and a test that
        /// skips it runs without settings.
        /// </summary>
        private void Settings(string mapping)
        {
            Store(new Entity("pm_puchaseordersettings") { ["pm_defaultcost"] = "pm_unitcost", ["pm_defaultsupplier"] = "pm_vendorid", ["pm_dfaultmappingfields"] = mapping, ["pm_taxrate"] = 8m });
        }

        private EntityReference Product(decimal standardCost, decimal currentCost)
        {
            return Store(new Entity("product") { ["standardcost"] = new Money(standardCost), ["currentcost"] = new Money(currentCost) });
        }

        private void OrderLine(EntityReference product, decimal unitCost, decimal pricePerUnit, string description = null)
        {
            // isproductoverridden is true exactly when no product is given. Every order line
            // shares the same sales order and supplier, and a null description is stored as a null
            // value.
            Store(new Entity("salesorderdetail") { ["salesorderid"] = order, ["productid"] = product, ["isproductoverridden"] = product == null, ["productdescription"] = description, ["pm_unitcost"] = new Money(unitCost), ["priceperunit"] = new Money(pricePerUnit), ["pm_vendorid"] = supplier });
        }

        private Entity Line(EntityReference product, decimal quantity)
        {
            // Catalogue lines always carry the lookup Name Bolts, which the tests expect in
            // pm_name unless a mapping overrides it.
            return new Entity("pm_purchaseorderlineitem") { ["pm_productid"] = new EntityReference(product.LogicalName, product.Id) { Name = "Bolts" }, ["pm_isproductoverriden"] = false, ["pm_quantity"] = quantity, ["pm_purchaseorderid"] = purchaseOrder, ["pm_fireplugin"] = true };
        }

        /// <summary>
        /// Stores the new line, runs the plug-in's Create step on it and reads the line back.
        /// </summary>
        private Entity Create(Entity line)
        {
            line.Id = service.Create(line);
            PluginExecution.Run(new POLineItem_Oncreation(), service, "Create", line);
            // The store keeps its own copy of the line, so the read-back shows only what the
            // plug-in wrote through the service, not changes made to the target passed in.
            return service.Retrieve(line.LogicalName, line.Id, new ColumnSet(true));
        }

        private static decimal? Amount(Entity entity, string attribute)
        {
            // Gives null for an absent attribute instead of throwing.
            return entity.GetAttributeValue<Money>(attribute)?.Value;
        }
    }
}
