/*
 * Works out an order form's tax total through AvataxManager in place of the default order form
 * calculation. Forms with no shipping address and empty carts get zero with no service call. A
 * purchase order emptied of lines has its service document lines deleted and its stored totals
 * zeroed, and a cancelled parent has its document voided. Otherwise the parent's cached TaxTotal
 * is reused when the manager reports the earlier request still current, and the service is called
 * only when it is not. Results are written back to the parent so the next call can take the cached
 * path.
 */
using EPiServer.AvataxConnector.Models;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Calculator;
using EPiServer.Commerce.Order.Internal;
using Mediachase.Commerce;
using Mediachase.Commerce.Orders;
using System.Linq;

namespace EPiServer.AvataxConnector
{
    public class AvaOrderFormCalculator : DefaultOrderFormCalculator
    {
        private readonly AvataxManager _avataxManager;
        private AvataxConfiguration _configuration;

        public AvaOrderFormCalculator(IShippingCalculator shippingCalculator,AvataxManager avataxManager) 
            : base(shippingCalculator)
        {
            _avataxManager = avataxManager;
        }

        /// <summary>
        /// Loaded from the manager on first access and kept in the field, so later reads in this
        /// instance return the same object.
        /// </summary>
        public AvataxConfiguration Configuration => _configuration ?? (_configuration = _avataxManager.GetConfiguration());

        protected override Money CalculateTaxTotal(IOrderForm orderForm, IMarket market, Currency currency)
        {
            var taxTotal = new Money(0, currency);

            // All returns true for an empty Shipments collection, so a form with no shipments also
            // gets zero here.
            if (orderForm.Shipments.All(x => x.ShippingAddress == null))
            {
                return taxTotal;
            }

            var parent = orderForm.ParentOrderGroup;
            // Null when the parent doesn't track calculated amounts, and every later use checks
            // for that instead of failing.
            var calcTotalParent = parent as IOrderGroupCalculatedAmount;

            if (parent == null)
            {
                throw new System.NotSupportedException("Unsupported order type");
            }

            //需要跳过 ShoppingCart的情况； 保持和原来 OOB CalculateTaxTotal 方法里的 Default 做法
            if (parent is ICart && !orderForm.GetAllLineItems().Any())
            {
                return new Money(0, currency);
            }

            // When user deletes last line items from an existing purchase order. 计算税费的过程要直接跳过。 保持和原来 default 的计算方式
            if (parent is IPurchaseOrder && !orderForm.GetAllLineItems().Any())
            {
                // Runs before the up-to-date check, so the manager's deletion is awaited on every
                // recalculation of an empty purchase order.
                _avataxManager.DeleteAllLines(orderForm).GetAwaiter().GetResult();
                // After the zeroing below sets the flag, later recalculations leave here without
                // clearing the stored values again.
                if (calcTotalParent != null && calcTotalParent.IsTaxTotalUpToDate)
                {
                    return new Money(0, currency);
                }

                // When user removes all lines from an existing purchase order, we need to update the totals to empty values. 
                if (calcTotalParent != null)
                {
                    calcTotalParent.IsTaxTotalUpToDate = true;
                    calcTotalParent.TaxTotal = 0;
                }

                // Stored SalesTax and ShippingTax are zeroed because AvaShippingCalculator and
                // AvaTaxCalculator return these stored values instead of computing their own.
                foreach (var shipment in orderForm.Shipments)
                {
                    foreach (var lineItem in shipment.LineItems)
                    {
                        var lineItemAmount = lineItem as ILineItemCalculatedAmount;
                        if (lineItemAmount != null)
                        {
                            lineItemAmount.SalesTax = 0;
                        }
                    }

                    var shipmentAmount = shipment as IShipmentCalculatedAmount;
                    if (shipmentAmount != null)
                    {
                        shipmentAmount.ShippingTax = 0;
                    }
                }

                // The form's property bag holds its own TaxTotal entry, which is reset alongside
                // the parent total.
                orderForm.Properties["TaxTotal"] = 0;
                return new Money(0, currency);
            }


            if (parent.OrderStatus == OrderStatus.Cancelled)
            {
                // Returns the total saved before cancellation, or zero when the parent doesn't
                // track totals.
                _avataxManager.CancelTaxAsync(orderForm, CancelTaxRequest.CancelCodeValues.DocVoided).GetAwaiter().GetResult();
                return new Money(calcTotalParent?.TaxTotal ?? 0, currency);
            }

            // Commit the tax totals for purchase orders unless commit is disabled by config
            var commitTax = (parent is IPurchaseOrder) && !Configuration.DisableCommit;
            // Passed to both manager calls, so this path never requests a lookup-only calculation.
            const bool calculatingForLookups = false;

            // Check to see if previous tax calculations are still current and we don't have to contact Avatax
            if (_avataxManager.IsTaxRequestCurrent(parent, orderForm, calculatingForLookups, commitTax) &&
                calcTotalParent != null && calcTotalParent.IsTaxTotalUpToDate)
            {
                return new Money(calcTotalParent.TaxTotal, currency);
            }

            // Contact Avatax and apply calculated taxes
            var taxResult = _avataxManager.CalculateTaxAsync(parent, orderForm, calculatingForLookups, commitTax).GetAwaiter().GetResult();
            _avataxManager.ApplyCalculatedTaxes(orderForm, taxResult);

            // A result with no Response gives zero, and that zero is still saved as up to date
            // below.
            var totalTax = taxResult.Response?.totalTax ?? 0;

            // Save the Total Tax.
            if (calcTotalParent != null)
            {
                // Setting the flag lets the next call take the cached branch above if the request
                // is unchanged.
                calcTotalParent.IsTaxTotalUpToDate = true;
                calcTotalParent.TaxTotal = totalTax;
            }

            return new Money(totalTax, currency);
        }
    }
}
