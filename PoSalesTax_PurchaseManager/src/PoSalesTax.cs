/*
 * Keeps a purchase order's tax, total and subtotal equal to the sums over its line items whenever
 * a line is created, updated or deleted. Execute branches on the message name, finds the line's
 * purchase order, and asks RetrieveSumofAllPOLTaxes for the three sums over every line of that
 * order. On update and delete, the sums are then corrected for the line being changed or removed.
 * updateTotalTax_PO writes the three figures back onto the order.
 */
namespace PoSalesTax_PurchaseManager
{
        using System;
        using System.Linq;
        using Microsoft.Xrm.Sdk;
        using Microsoft.Xrm.Sdk.Query;
        using System.Security.Principal;
        using System.ServiceModel;
        using Microsoft.Xrm.Sdk.Client;
        using Microsoft.Xrm.Sdk.Messages;


        /// <summary>
        /// Stateless plugin: every value lives in locals of Execute, so one instance can serve
        /// concurrent calls.
        /// </summary>
        public class PoSalesTax : IPlugin
        {

                    /// <summary>
                    /// The message and primary entity checks must both pass before anything is read
                    /// or written. Any other message or entity falls through every branch and
                    /// leaves the order untouched.
                    /// </summary>
                    public void Execute(IServiceProvider serviceprovider)
                    {
                           //Create Tracing Service
                             ITracingService tracingService;
                                // These locals are shared by all three message branches; each sum
                                // starts at zero and is filled by the out parameters of
                                // RetrieveSumofAllPOLTaxes.
                                Entity poLineItem = null;
                                decimal sumofTax = 0;
                                decimal sumofSubTotal = 0;
                                decimal sumofTotal = 0;

                                IPluginExecutionContext context = (IPluginExecutionContext)serviceprovider.GetService(typeof(IPluginExecutionContext));
                                IOrganizationServiceFactory orgFactory = (IOrganizationServiceFactory)serviceprovider.GetService(typeof(IOrganizationServiceFactory));
                                // Built from context.UserId, so every retrieve, query and update
                                // below runs with the calling user's permissions.
                                IOrganizationService service = orgFactory.CreateOrganizationService(context.UserId);

                                tracingService = (ITracingService)serviceprovider.GetService(typeof(ITracingService));
                // ToLower makes the message match case-insensitive; the same holds for the entity
                // name checks below.
                if (context.MessageName.ToLower() == "create")
                {
                    if ((context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity) && (context.PrimaryEntityName.ToLower() == "pm_purchaseorderlineitem"))
                    {
                        poLineItem = (Entity)context.InputParameters["Target"];
                        // The stored record is read rather than the Target so all four columns,
                        // including the purchase order reference that the sum query needs, come
                        // back together.
                        Entity POLineItemFromDB = service.Retrieve(poLineItem.LogicalName, poLineItem.Id, 
                                new ColumnSet("pm_tax", "pm_purchaseorderid", "pm_totalamount", "pm_subtotal"));

                        // On create, the sum over the order's lines is written as it stands, with
                        // no adjustment for the new line.
                        sumofTax = RetrieveSumofAllPOLTaxes(POLineItemFromDB, service, out sumofTotal, out sumofSubTotal);
                        tracingService.Trace("Sum of all polines:" + sumofTax);
                        
                        updateTotalTax_PO(sumofTax, sumofTotal, sumofSubTotal, service,POLineItemFromDB["pm_purchaseorderid"]);
                        tracingService.Trace("new tax updated");
                    }
                }

                else if (context.MessageName.ToLower() == "update")
                {
                    decimal changedTax = 0;
                    decimal oldTax = 0;
                    decimal newTax = 0;
                    decimal newTotal = 0;
                    decimal oldTotal = 0;
                    decimal newSubTotal = 0, oldSubTotal = 0, changedSubTotal = 0, changedTotal = 0;

                    tracingService.Trace("in update message");
                    if ((context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity) && (context.PrimaryEntityName.ToLower() == "pm_purchaseorderlineitem"))
                    {
                        poLineItem = (Entity)context.InputParameters["Target"];
                        // Only an update whose Target carries pm_tax recalculates anything; an
                        // update that changes only the total or subtotal leaves the order as it
                        // was.
                        if (poLineItem.Contains("pm_tax"))
                        {
                            tracingService.Trace("in po line has tax");
                            tracingService.Trace("tax not null");

                            // A pm_tax present but null in the Target leaves newTax at 0, so the
                            // line then counts as having no tax.
                            if (poLineItem.Contains("pm_tax") && poLineItem["pm_tax"] != null)
                            {
                                newTax = ((Money)poLineItem["pm_tax"]).Value;
                            }


                            if (poLineItem.Contains("pm_totalamount") && poLineItem["pm_totalamount"] != null)
                            {
                                newTotal = ((Money)poLineItem["pm_totalamount"]).Value;
                            }

                            if (poLineItem.Contains("pm_subtotal") && poLineItem["pm_subtotal"] != null)
                            {
                                newSubTotal = ((Money)poLineItem["pm_subtotal"]).Value;
                            }

                            // The stored values are read before the sum so that this line's old
                            // figures can be taken out of the totals again.
                            Entity POLineItemFromDB = service.Retrieve(poLineItem.LogicalName, poLineItem.Id, new ColumnSet("pm_tax", "pm_purchaseorderid", "pm_totalamount", "pm_subtotal"));
                            // para tongnan hasan ka w/c tax diin siya nag apply
                            if (POLineItemFromDB.Contains("pm_tax") && POLineItemFromDB["pm_tax"] != null)
                            {
                                oldTax = ((Money)POLineItemFromDB["pm_tax"]).Value;
                            }
                            else
                                oldTax = 0;

                            if (POLineItemFromDB.Contains("pm_totalamount") && POLineItemFromDB["pm_totalamount"] != null)
                            {
                                oldTotal = ((Money)POLineItemFromDB["pm_totalamount"]).Value;
                            }
                            else
                                oldTotal = 0;


                            if (POLineItemFromDB.Contains("pm_subtotal") && POLineItemFromDB["pm_subtotal"] != null)
                            {
                                oldSubTotal = ((Money)POLineItemFromDB["pm_subtotal"]).Value;
                            }
                            else
                                oldSubTotal = 0;

                            tracingService.Trace("old tax:" + oldTax);
                            sumofTax = RetrieveSumofAllPOLTaxes(POLineItemFromDB, service, out sumofTotal, out sumofSubTotal);
                            tracingService.Trace("Sum of all polines:" + sumofTax);

                            // The query sum still holds this line's stored tax, so the stored
                            // value is swapped for the incoming one. For example, lines of 10 and
                            // 5 with this line changing from 5 to 8 give 15 - 5 + 8 = 18. A total or
                            // subtotal left out of the Target keeps its stored value.
                            changedTax = sumofTax - oldTax + newTax;
                            changedTotal = sumofTotal - oldTotal + (poLineItem.Contains("pm_totalamount") ? newTotal : oldTotal);
                            changedSubTotal = sumofSubTotal - oldSubTotal + (poLineItem.Contains("pm_subtotal") ? newSubTotal : oldSubTotal);

                            tracingService.Trace("changed tax:" + changedTax);
                            // The order reference comes from the stored record, because an update
                            // Target need not carry pm_purchaseorderid.
                            updateTotalTax_PO(changedTax, changedTotal, changedSubTotal, service,POLineItemFromDB["pm_purchaseorderid"]);
                            tracingService.Trace("new tax updated");
                        }
                    }

                }

                else if (context.MessageName.ToLower() == "delete")
                {
                    decimal oldTax = 0;
                    decimal actualSumofTax = 0;
                    decimal oldTotal = 0;
                    decimal actualTotalSum = 0;
                    decimal oldSubTotal = 0;
                    decimal actualSubTotal = 0;
                    // On delete the Target is only an EntityReference, so every value of the
                    // removed line has to come from the pre-image.
                    if ((context.InputParameters.Contains("Target") && context.InputParameters["Target"] is EntityReference) && (context.PrimaryEntityName.ToLower() == "pm_purchaseorderlineitem"))
                    {
                        // The step must supply a pre-image under exactly this name, holding
                        // pm_purchaseorderid and the three money columns; missing money columns
                        // are treated as 0.
                        Entity POLineItemFromImg = context.PreEntityImages["PoLine_TaxImg"];
                        tracingService.Trace("poline from img");
                        

                        if (POLineItemFromImg.Contains("pm_tax") && POLineItemFromImg["pm_tax"] != null)
                            oldTax = ((Money)POLineItemFromImg["pm_tax"]).Value;

                        if (POLineItemFromImg.Contains("pm_totalamount") && POLineItemFromImg["pm_totalamount"] != null)
                            oldTotal = ((Money)POLineItemFromImg["pm_totalamount"]).Value;

                        if (POLineItemFromImg.Contains("pm_subtotal") && POLineItemFromImg["pm_subtotal"] != null)
                            oldSubTotal = ((Money)POLineItemFromImg["pm_subtotal"]).Value;

                        tracingService.Trace("old tax:" + oldTax);
                        sumofTax = RetrieveSumofAllPOLTaxes(POLineItemFromImg, service, out sumofTotal, out sumofSubTotal);
                        tracingService.Trace("Sum of all polines:" + sumofTax);
                        // The removed line's figures are subtracted from each sum, and a zero sum
                        // stays zero. For example, lines of 10 and 5 with the 5 line deleted give
                        // 15 - 5 = 10. If the query found nothing, the order is set to 0 rather
                        // than to a negative amount.
                        if (sumofTax != 0)
                            actualSumofTax = sumofTax - oldTax;
                        else
                            if (sumofTax == 0)
                            actualSumofTax = 0;

                        if (sumofTotal != 0)
                        {
                            actualTotalSum = sumofTotal - oldTotal;
                        }
                        else
                            actualTotalSum = 0;

                        if (sumofSubTotal != 0)
                        {
                            actualSubTotal = sumofSubTotal - oldSubTotal;
                        }
                        else
                            actualSubTotal = 0;


                        tracingService.Trace("changed tax:" + actualSumofTax);
                        // The pre-image supplies the order reference, because the deleted record
                        // can no longer be retrieved.
                        updateTotalTax_PO(actualSumofTax, actualTotalSum, actualSubTotal, service,POLineItemFromImg["pm_purchaseorderid"]);

                        tracingService.Trace("new tax updated ");
                    }
                }
        }

        /// <summary>
        /// Writes the three figures onto the purchase order named by purchaseOrder, which must be
        /// an EntityReference. Only these three attributes are sent, so no other order fields are
        /// overwritten.
        /// </summary>
        private void updateTotalTax_PO(decimal SumofTax, decimal SumofTotal, decimal sumofSubTotal, IOrganizationService service,object purchaseOrder)
        {
            // The cast throws if purchaseOrder is not an EntityReference, which is the case when
            // the line has no purchase order value.
            Entity PO = new Entity(((EntityReference)purchaseOrder).LogicalName);
            PO.Id = ((EntityReference)purchaseOrder).Id;
            // The line tax sum goes to pm_totaltax, while the total and subtotal keep the same
            // attribute names as on the lines.
            PO["pm_totaltax"] = new Money(SumofTax);
            PO["pm_totalamount"] = new Money(SumofTotal);
            PO["pm_subtotal"] = new Money(sumofSubTotal);
            service.Update(PO);

        }

        /// <summary>
        /// Sums pm_tax, pm_totalamount and pm_subtotal over every line sharing poLineItem's
        /// purchase order. The tax sum is returned and the other two come back through the out
        /// parameters. poLineItem must hold a non-null pm_purchaseorderid, or the cast on the
        /// condition fails.
        /// </summary>
        private decimal RetrieveSumofAllPOLTaxes(Entity poLineItem, IOrganizationService service, out decimal SumofTotal, out decimal sumSubTotal)
        {
            decimal SumofTax = 0;
            decimal sumTotal = 0;
            decimal sumsubtotal = 0;

            // Page size of 5000 records per request; larger orders are read over several pages by
            // the loop below.
            var queryCount = 5000;
            var pageNumber = 1;
            QueryExpression query = new QueryExpression("pm_purchaseorderlineitem");
            query.ColumnSet = new ColumnSet("pm_tax", "pm_totalamount", "pm_subtotal");
            // The only filter is the purchase order id, so the passed line itself is counted
            // whenever it is still stored.
            ConditionExpression condition1 = new ConditionExpression("pm_purchaseorderid", ConditionOperator.Equal, ((EntityReference)poLineItem["pm_purchaseorderid"]).Id);


            // Create an expression group using AND operator and the previosly created conditions
            FilterExpression filterExpression = new FilterExpression();
            filterExpression.AddCondition(condition1);

            // Set the query filter to the expression group
            query.Criteria = filterExpression;

            // One request object is reused for every page; only the PageInfo on the shared query
            // changes between calls.
            RetrieveMultipleRequest retrieveMultipleRequest = new RetrieveMultipleRequest();

            //page
            query.PageInfo = new PagingInfo();
            query.PageInfo.Count = queryCount;
            query.PageInfo.PageNumber = pageNumber;
            query.PageInfo.PagingCookie = null;
            // Each pass fetches one page and adds its lines into the running sums. The loop ends
            // only when the response reports no more records.
            while (true)
            {

                retrieveMultipleRequest.Query = query;
                RetrieveMultipleResponse retrieveMultipleResponse = (RetrieveMultipleResponse)service.Execute(retrieveMultipleRequest);
                if (retrieveMultipleResponse.EntityCollection.Entities.Count > 0)
                {
                    foreach (Entity poLine in retrieveMultipleResponse.EntityCollection.Entities)
                    {
                        // A null or absent money value adds nothing, so such a line counts as 0
                        // for that column.
                        if (poLine.Contains("pm_tax") && poLine["pm_tax"] != null)
                        {
                            SumofTax = SumofTax + ((Money)poLine["pm_tax"]).Value;
                        }
                        if (poLine.Contains("pm_totalamount") && poLine["pm_totalamount"] != null)
                        {
                            sumTotal = sumTotal + ((Money)poLine["pm_totalamount"]).Value;
                        }
                        if (poLine.Contains("pm_subtotal") && poLine["pm_subtotal"] != null)
                        {
                            sumsubtotal = sumsubtotal + ((Money)poLine["pm_subtotal"]).Value;
                        }

                       

                    }
                }

                // Moving to the next page needs both the incremented page number and the cookie
                // from the page just read. Without the cookie, the same page position would be
                // requested again without the server's continuation point.
                if (retrieveMultipleResponse.EntityCollection.MoreRecords)
                {
                    query.PageInfo.PageNumber++;
                    query.PageInfo.PagingCookie = retrieveMultipleResponse.EntityCollection.PagingCookie;

                }
                else
                {
                    break;
                }


            }//while

            // The out parameters are set only after the last page, so they hold the sums over all
            // pages.
            SumofTotal = sumTotal;
            sumSubTotal = sumsubtotal;
            return SumofTax;
        }
    }
}
