/*
 * Stand-in for the commerce platform (host): money, markets, the order model (order groups, forms,
 * shipments, line items, addresses) with plain in-memory classes, and the order extension methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using Mediachase.Commerce;
using Mediachase.Commerce.Orders;

namespace Mediachase.Commerce
{
    /// <summary>
    /// Here Currency is a class that does not override Equals, so two instances made from the same
    /// code are not equal. The platform's Currency is a struct that compares by currency code.
    /// </summary>
    public class Currency
    {
        public Currency(string currencyCode) => CurrencyCode = currencyCode;

        public string CurrencyCode { get; }

        public override string ToString() => CurrencyCode;
    }

    public struct Money
    {
        public Money(decimal amount, Currency currency)
        {
            Amount = amount;
            Currency = currency;
        }

        public decimal Amount { get; }
        public Currency Currency { get; }

        public static Money operator +(Money left, Money right) => new Money(left.Amount + right.Amount, left.Currency);

        public override string ToString() => $"{Amount:0.00} {Currency}";
    }

    public interface IMarket
    {
        string MarketId { get; }
        Currency DefaultCurrency { get; }
    }

    public class MarketImpl : IMarket
    {
        public MarketImpl(string marketId, Currency defaultCurrency)
        {
            MarketId = marketId;
            DefaultCurrency = defaultCurrency;
        }

        public string MarketId { get; }
        public Currency DefaultCurrency { get; }
    }
}

namespace Mediachase.Commerce.Markets
{
    public interface IMarketService
    {
        IMarket GetMarket(string marketId);
    }

    /// <summary>Markets kept in memory; an unknown id gives a market in US dollars.</summary>
    public class MarketService : IMarketService
    {
        public IDictionary<string, IMarket> Markets { get; } = new Dictionary<string, IMarket>();

        public IMarket GetMarket(string marketId) =>
            Markets.TryGetValue(marketId ?? "", out var market) ? market : new MarketImpl(marketId, new Currency("USD"));
    }
}

namespace EPiServer.Commerce.Order
{
    public interface IOrderAddress
    {
        string Id { get; set; }
        string Line1 { get; set; }
        string Line2 { get; set; }
        string City { get; set; }
        string RegionCode { get; set; }
        string RegionName { get; set; }
        string CountryCode { get; set; }
        string PostalCode { get; set; }
    }

    public interface ILineItem
    {
        int LineItemId { get; set; }
        string Code { get; set; }
        decimal Quantity { get; set; }
        decimal PlacedPrice { get; set; }
    }

    public interface IShipment
    {
        int ShipmentId { get; set; }
        string WarehouseCode { get; set; }
        decimal ShippingCost { get; set; }
        IOrderAddress ShippingAddress { get; set; }
        ICollection<ILineItem> LineItems { get; }
    }

    public interface IOrderForm
    {
        int OrderFormId { get; set; }
        IOrderGroup ParentOrderGroup { get; set; }
        ICollection<IShipment> Shipments { get; }
        Hashtable Properties { get; }
    }

    public interface IReturnOrderForm : IOrderForm
    {
        ReturnFormStatus Status { get; set; }
        int? OriginalOrderFormId { get; set; }
    }

    public interface IOrderGroup
    {
        ICollection<IOrderForm> Forms { get; }
        OrderStatus OrderStatus { get; set; }
        Currency Currency { get; set; }
        string MarketId { get; set; }
        Guid CustomerId { get; set; }
    }

    public interface ICart : IOrderGroup { }

    public interface IPurchaseOrder : IOrderGroup
    {
        string OrderNumber { get; set; }
        ICollection<IReturnOrderForm> ReturnForms { get; }
    }

    public static class OrderExtensions
    {
        public static IEnumerable<ILineItem> GetAllLineItems(this IOrderForm orderForm) =>
            orderForm.Shipments.SelectMany(x => x.LineItems);

        public static IEnumerable<ILineItem> GetAllReturnLineItems(this IReturnOrderForm returnOrderForm) =>
            returnOrderForm.Shipments.SelectMany(x => x.LineItems);

        /// <summary>
        /// In this stub the result is only placed price times quantity. The platform's extended
        /// price also takes off the line item's discount, and this stub's line items have no
        /// discount amounts.
        /// </summary>
        public static Money GetExtendedPrice(this ILineItem lineItem, Currency currency) =>
            new Money(lineItem.PlacedPrice * lineItem.Quantity, currency);
    }
}

namespace EPiServer.Commerce.Order.Internal
{
    public interface ILineItemCalculatedAmount
    {
        decimal SalesTax { get; set; }
        bool IsSalesTaxUpToDate { get; set; }
    }

    public interface IShipmentCalculatedAmount
    {
        decimal ShippingTax { get; set; }
        bool IsShippingTaxUpToDate { get; set; }
    }

    public interface IOrderGroupCalculatedAmount
    {
        decimal TaxTotal { get; set; }
        bool IsTaxTotalUpToDate { get; set; }
    }
}

namespace Mediachase.Commerce.Orders
{
    public enum OrderStatus { InProgress, Completed, Cancelled, OnHold, PartiallyShipped, AwaitingExchange }

    public enum ReturnFormStatus { Complete, Canceled, AwaitingStockReturn, AwaitingCompletion }

    public class OrderAddress : IOrderAddress
    {
        public string Id { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string RegionCode { get; set; }
        public string RegionName { get; set; }
        public string CountryCode { get; set; }
        public string PostalCode { get; set; }
    }

    public class LineItem : ILineItem, ILineItemCalculatedAmount
    {
        public int LineItemId { get; set; }
        public string Code { get; set; }
        public decimal Quantity { get; set; }
        public decimal PlacedPrice { get; set; }
        public decimal SalesTax { get; set; }
        public bool IsSalesTaxUpToDate { get; set; }
    }

    public class Shipment : IShipment, IShipmentCalculatedAmount
    {
        public int ShipmentId { get; set; }
        public string WarehouseCode { get; set; }
        public decimal ShippingCost { get; set; }
        public IOrderAddress ShippingAddress { get; set; }
        public ICollection<ILineItem> LineItems { get; } = new List<ILineItem>();
        public decimal ShippingTax { get; set; }
        public bool IsShippingTaxUpToDate { get; set; }
    }

    public class OrderForm : IOrderForm
    {
        public int OrderFormId { get; set; }
        public IOrderGroup ParentOrderGroup { get; set; }
        public IOrderGroup Parent => ParentOrderGroup;
        public ICollection<IShipment> Shipments { get; } = new List<IShipment>();
        public Hashtable Properties { get; } = new Hashtable();
    }

    public class ReturnOrderForm : OrderForm, IReturnOrderForm
    {
        public ReturnFormStatus Status { get; set; } = ReturnFormStatus.AwaitingCompletion;
        public int? OriginalOrderFormId { get; set; }
    }

    public abstract class OrderGroup : IOrderGroup, IOrderGroupCalculatedAmount
    {
        public ICollection<IOrderForm> Forms { get; } = new List<IOrderForm>();
        public OrderStatus OrderStatus { get; set; }
        public Currency Currency { get; set; }
        public string MarketId { get; set; }
        public Guid CustomerId { get; set; }
        public decimal TaxTotal { get; set; }
        public bool IsTaxTotalUpToDate { get; set; }
    }

    public class Cart : OrderGroup, ICart { }

    public class PurchaseOrder : OrderGroup, IPurchaseOrder
    {
        public string OrderNumber { get; set; }
        public ICollection<IReturnOrderForm> ReturnForms { get; } = new List<IReturnOrderForm>();
    }
}
