/*
 * Stand-in for the commerce platform (host): the calculator interfaces and the default order-form,
 * return-form and shipping calculators, whose public methods call the protected overrides.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.Commerce.Order;
using Mediachase.Commerce;

namespace EPiServer.Commerce.Order
{
    public interface ITaxCalculator
    {
        Money GetShippingTax(ILineItem lineItem, IMarket market, IOrderAddress shippingAddress, Money basePrice);
        Money GetSalesTax(ILineItem lineItem, IMarket market, IOrderAddress shippingAddress, Money basePrice);
        Money GetSalesTax(IEnumerable<ILineItem> lineItems, IMarket market, IOrderAddress shippingAddress, Currency currency);
        Money GetReturnTaxTotal(IReturnOrderForm returnOrderForm, IMarket market, Currency currency);
        Money GetShippingReturnTaxTotal(IShipment shipment, IMarket market, Currency currency);
        Money GetShippingTaxTotal(IShipment shipment, IMarket market, Currency currency);
        Money GetTaxTotal(IOrderGroup orderGroup, IMarket market, Currency currency);
        Money GetTaxTotal(IOrderForm orderForm, IMarket market, Currency currency);
    }

    public interface IOrderFormCalculator
    {
        Money GetTaxTotal(IOrderForm orderForm, IMarket market, Currency currency);
    }

    public interface IReturnOrderFormCalculator
    {
        Money GetReturnTaxTotal(IReturnOrderForm returnOrderForm, IMarket market, Currency currency);
    }

    public interface IShippingCalculator
    {
        Money GetSalesTax(IShipment shipment, IMarket market, Currency currency);
        Money GetShippingTax(IShipment shipment, IMarket market, Currency currency);
    }

    public interface ILineItemCalculator { }

    public interface IReturnLineItemCalculator { }

    public interface IShippingPlugin { }

    public interface IShippingGateway { }
}

namespace EPiServer.Commerce.Order.Calculator
{
    public class DefaultLineItemCalculator : ILineItemCalculator, IReturnLineItemCalculator { }

    /// <summary>
    /// Only the tax calculator is kept here; the line item calculators, shipping plugins and
    /// shipping gateways passed in are ignored. The platform's shipping calculator uses them to
    /// work out line item prices and shipping costs, and this stub has no shipping cost method at
    /// all.
    /// </summary>
    public class DefaultShippingCalculator : IShippingCalculator
    {
        private readonly ITaxCalculator _taxCalculator;

        public DefaultShippingCalculator(ILineItemCalculator lineItemCalculator, IReturnLineItemCalculator returnLineItemCalculator,
            ITaxCalculator taxCalculator, IEnumerable<IShippingPlugin> shippingPlugins, IEnumerable<IShippingGateway> shippingGateways)
        {
            _taxCalculator = taxCalculator;
        }

        public Money GetSalesTax(IShipment shipment, IMarket market, Currency currency) => CalculateSalesTax(shipment, market, currency);

        public Money GetShippingTax(IShipment shipment, IMarket market, Currency currency) => CalculateShippingTax(shipment, market, currency);

        protected virtual Money CalculateSalesTax(IShipment shipment, IMarket market, Currency currency) =>
            _taxCalculator.GetSalesTax(shipment.LineItems, market, shipment.ShippingAddress, currency);

        protected virtual Money CalculateShippingTax(IShipment shipment, IMarket market, Currency currency) =>
            _taxCalculator.GetShippingTaxTotal(shipment, market, currency);
    }

    public class DefaultOrderFormCalculator : IOrderFormCalculator
    {
        private readonly IShippingCalculator _shippingCalculator;

        public DefaultOrderFormCalculator(IShippingCalculator shippingCalculator) => _shippingCalculator = shippingCalculator;

        public Money GetTaxTotal(IOrderForm orderForm, IMarket market, Currency currency) => CalculateTaxTotal(orderForm, market, currency);

        protected virtual Money CalculateTaxTotal(IOrderForm orderForm, IMarket market, Currency currency) =>
            orderForm.Shipments.Aggregate(new Money(0, currency), (total, shipment) =>
                total + _shippingCalculator.GetSalesTax(shipment, market, currency) + _shippingCalculator.GetShippingTax(shipment, market, currency));
    }

    public class DefaultReturnOrderFormCalculator : IReturnOrderFormCalculator
    {
        private readonly IShippingCalculator _shippingCalculator;

        public DefaultReturnOrderFormCalculator(IShippingCalculator shippingCalculator) => _shippingCalculator = shippingCalculator;

        public Money GetReturnTaxTotal(IReturnOrderForm returnOrderForm, IMarket market, Currency currency) =>
            CalculateReturnTaxTotal(returnOrderForm, market, currency);

        protected virtual Money CalculateReturnTaxTotal(IReturnOrderForm returnOrderForm, IMarket market, Currency currency) =>
            returnOrderForm.Shipments.Aggregate(new Money(0, currency), (total, shipment) =>
                total + _shippingCalculator.GetSalesTax(shipment, market, currency));
    }
}
