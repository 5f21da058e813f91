/*
 * Implements ITaxCalculator without calculating any tax itself. The line-level methods return the
 * SalesTax already stored on each line item, and the total-level methods return zero. Results
 * therefore depend on stored amounts having been set before these methods are called. The
 * line-level methods reject null arguments, including a shipping address that the returned amount
 * does not depend on.
 */
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using EPiServer.Data;
using Mediachase.Commerce;
using System.Collections.Generic;

namespace EPiServer.AvataxConnector
{
    public class AvaTaxCalculator : ITaxCalculator
    {
        private readonly AvataxManager _avataxManager;

        public AvaTaxCalculator(AvataxManager avataxManager)
        {
            _avataxManager = avataxManager;
        }

        public Money GetShippingTax(ILineItem lineItem, IMarket market, IOrderAddress shippingAddress, Money basePrice)
        {
            Validator.ValidateArgNotNull("lineItem", lineItem);
            Validator.ValidateArgNotNull("market", market);
            Validator.ValidateArgNotNull("shippingAddress", shippingAddress);
            Validator.ValidateArgNotNull("basePrice", basePrice);

            var lineItemAmount = lineItem as ILineItemCalculatedAmount;
            if (lineItemAmount != null)
            {
                // Returns the same stored SalesTax as GetSalesTax below; basePrice contributes
                // only its currency.
                return new Money(lineItemAmount.SalesTax, basePrice.Currency);
            }
            // A line item that doesn't expose calculated amounts counts as zero tax.
            return new Money(0, basePrice.Currency);
        }

        public Money GetSalesTax(ILineItem lineItem, IMarket market, IOrderAddress shippingAddress, Money basePrice)
        {
            Validator.ValidateArgNotNull("lineItem", lineItem);
            Validator.ValidateArgNotNull("market", market);
            Validator.ValidateArgNotNull("shippingAddress", shippingAddress);
            Validator.ValidateArgNotNull("basePrice", basePrice);

            var lineItemAmount = lineItem as ILineItemCalculatedAmount;
            if (lineItemAmount != null)
            {
                // For example, a line with SalesTax 1.25 and a basePrice of 20 USD gives 1.25 USD;
                // the price amount is ignored.
                return new Money(lineItemAmount.SalesTax, basePrice.Currency);
            }
            return new Money(0, basePrice.Currency);
        }

        public Money GetSalesTax(IEnumerable<ILineItem> lineItems, IMarket market, IOrderAddress shippingAddress, Currency currency)
        {
            Validator.ValidateArgNotNull("lineItems", lineItems);
            Validator.ValidateArgNotNull("market", market);
            Validator.ValidateArgNotNull("shippingAddress", shippingAddress);
            Validator.ValidateArgNotNull("currency", currency);

            decimal totalTax = 0;
            // Sums the stored tax of each line that exposes it. For example, lines storing 1.00
            // and 2.50 plus one without calculated amounts give 3.50, and an empty sequence gives
            // zero.
            foreach (var lineItem in lineItems)
            {
                var lineItemAmount = lineItem as ILineItemCalculatedAmount;
                if (lineItemAmount != null)
                {
                    totalTax = totalTax + lineItemAmount.SalesTax;
                }
            }
            return new Money(totalTax, currency);
        }

        public Money GetReturnTaxTotal(IReturnOrderForm returnOrderForm, IMarket market, Currency currency)
        {
            // Returns zero for any input, with no argument checks, so nulls are not rejected here.
            return new Money(0, currency);
        }

        public Money GetShippingReturnTaxTotal(IShipment shipment, IMarket market, Currency currency)
        {
            return new Money(0, currency);
        }

        public Money GetShippingTaxTotal(IShipment shipment, IMarket market, Currency currency)
        {
            return new Money(0, currency);
        }

        /// <summary>
        /// Both GetTaxTotal overloads return zero; AvaOrderFormCalculator overrides
        /// CalculateTaxTotal and doesn't call them.
        /// </summary>
        public Money GetTaxTotal(IOrderGroup orderGroup, IMarket market, Currency currency)
        {
            return new Money(0, currency);
        }

        public Money GetTaxTotal(IOrderForm orderForm, IMarket market, Currency currency)
        {
            return new Money(0, currency);
        }
    }
}
