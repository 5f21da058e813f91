/*
 * Replaces default shipment tax with values gathered from line items and stored amounts. Sales tax
 * is summed by asking the injected ITaxCalculator for each line item at the shipment's address.
 * Shipping tax is read from the amount already stored on the shipment rather than computed. Both
 * methods reject null arguments first.
 */
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Calculator;
using EPiServer.Commerce.Order.Internal;
using EPiServer.Data;
using Mediachase.Commerce;
using Mediachase.Commerce.Orders;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.AvataxConnector
{
    public class AvaShippingCalculator : DefaultShippingCalculator
    {
        private readonly ITaxCalculator _taxCalculator;

        public AvaShippingCalculator(
            ILineItemCalculator lineItemCalculator, 
            IReturnLineItemCalculator returnLineItemCalculator, 
            ITaxCalculator taxCalculator, 
            IEnumerable<IShippingPlugin> shippingPlugins, 
            IEnumerable<IShippingGateway> shippingGateways) 
            : base(lineItemCalculator, returnLineItemCalculator, taxCalculator, shippingPlugins, shippingGateways)
        {
            _taxCalculator = taxCalculator;
        }

        protected override Money CalculateSalesTax(IShipment shipment, IMarket market, Currency currency)
        {
            Validator.ValidateArgNotNull("shipment", shipment);
            Validator.ValidateArgNotNull("market", market);
            Validator.ValidateArgNotNull("currency", currency);

            var totalTax = new Money(0, currency);
            // The seed is zero in the requested currency, so a shipment with no lines gives zero.
            // Each line's extended price is passed as the base price; when the injected calculator
            // is AvaTaxCalculator, only that price's currency is used and the line's stored
            // SalesTax is returned.
            return shipment.LineItems.Aggregate(totalTax, (current, lineItem) =>
                current + _taxCalculator.GetSalesTax(lineItem,  market, shipment.ShippingAddress, lineItem.GetExtendedPrice(currency)));
        }

        protected override Money CalculateShippingTax(IShipment shipment, IMarket market, Currency currency)
        {
            Validator.ValidateArgNotNull("shipment", shipment);
            Validator.ValidateArgNotNull("market", market);
            Validator.ValidateArgNotNull("currency", currency);

            var shipmentWithTax = shipment as IShipmentCalculatedAmount;
            // A shipment that doesn't expose calculated amounts reports zero; otherwise this is
            // the value AvaOrderFormCalculator zeroes for emptied purchase orders.
            return new Money(shipmentWithTax?.ShippingTax ?? 0, currency);
        }
    }
}
