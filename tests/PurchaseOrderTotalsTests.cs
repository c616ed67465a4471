/*
 * Checks that PoSalesTax keeps a purchase order's pm_subtotal, pm_totaltax and pm_totalamount
 * equal to the sums over its stored lines on Create, Update and Delete. Each test stores lines
 * directly with chosen amounts, runs one step and reads the order back in AssertTotals.
 */
using System;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using OrganizationStandIn;
using PoSalesTax_PurchaseManager;
using Xunit;

namespace PurchaseManager.Tests
{
    /// <summary>
    /// PoSalesTax run on stored lines in the organization stand-in, on each of its three steps.
    /// </summary>
    public class PurchaseOrderTotalsTests
    {
        private readonly InMemoryOrganizationService service = new InMemoryOrganizationService(Path.Combine(AppContext.BaseDirectory, "schema.xml"));
        private readonly EntityReference purchaseOrder;

        public PurchaseOrderTotalsTests()
        {
            purchaseOrder = new EntityReference("pm_purchaseorder", service.Create(new Entity("pm_purchaseorder")));
        }

        [Fact]
        public void CreateSetsOrderTotalsToSumsOfStoredLines()
        {
            Line(10m, 1m);
            var other = new EntityReference("pm_purchaseorder", service.Create(new Entity("pm_purchaseorder")));
            // A line of another purchase order must not count: 10 + 20 = 30, 1 + 2 = 3, 11 + 22 =
            // 33.
            service.Create(new Entity("pm_purchaseorderlineitem") { ["pm_purchaseorderid"] = other, ["pm_subtotal"] = new Money(100m), ["pm_tax"] = new Money(10m), ["pm_totalamount"] = new Money(110m) });

            PluginExecution.Run(new PoSalesTax(), service, "Create", Line(20m, 2m));

            AssertTotals(30m, 3m, 33m);
        }

        [Fact]
        public void UpdateSwapsStoredAmountsForIncomingOnes()
        {
            Line(10m, 1m);
            var changed = Line(20m, 2m);

            // The store still holds 20, 2 and 22 for the changed line. With 50, 5 and 55 in their
            // place, the sums are 60, 6 and 66.
            PluginExecution.Run(new PoSalesTax(), service, "Update", new Entity(changed.LogicalName, changed.Id) { ["pm_subtotal"] = new Money(50m), ["pm_tax"] = new Money(5m), ["pm_totalamount"] = new Money(55m) });

            AssertTotals(60m, 6m, 66m);

            // Nothing was written to the stored line, so a change carrying only tax 4 keeps the
            // stored 20 and 22: totals 30, 1 + 4 = 5 and 33.
            PluginExecution.Run(new PoSalesTax(), service, "Update", new Entity(changed.LogicalName, changed.Id) { ["pm_tax"] = new Money(4m) });

            AssertTotals(30m, 5m, 33m);
        }

        [Fact]
        public void DeleteTakesDeletedLineOff()
        {
            Line(10m, 1m);
            var deleted = Line(20m, 2m);
            var image = service.Retrieve(deleted.LogicalName, deleted.Id, new ColumnSet("pm_tax", "pm_totalamount", "pm_subtotal", "pm_purchaseorderid"));

            // The deleted line is still stored when the step runs; taking its image off leaves 10,
            // 1 and 11.
            PluginExecution.Run(new PoSalesTax(), service, "Delete", deleted.ToEntityReference(), "PoLine_TaxImg", image);

            AssertTotals(10m, 1m, 11m);
        }

        [Fact]
        public void CreateSumsLinesBeyondOnePage()
        {
            Entity last = null;
            // 5001 lines is one more than the 5000 records the service returns per page: 5001 × 10
            // = 50010, 5001 × 1 = 5001, and 55011 in all.
            for (int i = 0; i < 5001; i++)
            {
                last = Line(10m, 1m);
            }

            PluginExecution.Run(new PoSalesTax(), service, "Create", last);

            AssertTotals(50010m, 5001m, 55011m);
        }

        private Entity Line(decimal subtotal, decimal tax)
        {
            var line = new Entity("pm_purchaseorderlineitem") { ["pm_purchaseorderid"] = purchaseOrder, ["pm_subtotal"] = new Money(subtotal), ["pm_tax"] = new Money(tax), ["pm_totalamount"] = new Money(subtotal + tax) };
            line.Id = service.Create(line);
            return line;
        }

        private void AssertTotals(decimal subtotal, decimal tax, decimal total)
        {
            // Value on a missing total throws, so every test expects all three totals to be
            // written.
            var order = service.Retrieve(purchaseOrder.LogicalName, purchaseOrder.Id, new ColumnSet(true));
            Assert.Equal(subtotal, order.GetAttributeValue<Money>("pm_subtotal").Value);
            Assert.Equal(tax, order.GetAttributeValue<Money>("pm_totaltax").Value);
            Assert.Equal(total, order.GetAttributeValue<Money>("pm_totalamount").Value);
        }
    }
}
