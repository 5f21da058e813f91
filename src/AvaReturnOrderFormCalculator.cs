/*
 * Works out tax for a return form against its parent purchase order through AvataxManager. Returns
 * whose shipments all lack an address, and forms that are not a concrete OrderForm, get zero. A
 * completed return keeps its document and reports its stored absolute total. Other returns take the
 * manager's calculated return tax, and any other parent type throws.
 */
using EPiServer.AvataxConnector.Models;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Calculator;
using Mediachase.Commerce;
using System;
using Mediachase.Commerce.Orders;
using System.Linq;

namespace EPiServer.AvataxConnector
{
    public class AvaReturnOrderFormCalculator : DefaultReturnOrderFormCalculator
    {
        private readonly AvataxManager _avataxManager;

        public AvaReturnOrderFormCalculator(IShippingCalculator shippingCalculator, AvataxManager avataxManager) 
            : base(shippingCalculator)
        {
            _avataxManager = avataxManager;
        }

        protected override Money CalculateReturnTaxTotal(IReturnOrderForm returnOrderForm, IMarket market, Currency currency)
        {
            var taxTotal = new Money(0, currency);
            // An empty Shipments collection also passes All, so such a return gets zero.
            if (returnOrderForm.Shipments.All(x => x.ShippingAddress == null))
            {
                return taxTotal;
            }

            // Validate input
            var orderForm = returnOrderForm as OrderForm;
            // Only the concrete OrderForm exposes the Parent used below, so other form types get
            // zero instead of an error.
            if (orderForm == null)
            {
                return taxTotal;
            }

            var orderGroup = orderForm.Parent;
            if (orderGroup is IPurchaseOrder purchaseOrder)
            {
                if (returnOrderForm.Status == ReturnFormStatus.Complete)
                {
                    var taxResult = _avataxManager.GetSavedTaxResult(returnOrderForm);
                    // Math.Abs makes a negative total positive, e.g. -4.50 becomes 4.50; a null
                    // result or Response gives 0.
                    return new Money(Math.Abs(taxResult?.Response?.totalTax ?? 0), currency);
                }

                var totalTax = _avataxManager.CalculateReturnTaxAsync(purchaseOrder, returnOrderForm).GetAwaiter().GetResult();
                return new Money(totalTax,  currency);
            }

            // Reached when Parent is null or is not a purchase order.
            throw new NotSupportedException("Unsupported order type");
        }
    }
}
