/*
 * Start example: does the platform's part on the console. It runs the initialization engine (and
 * so InitializeAvaTax), builds a cart from an order file and runs the given steps on it in order,
 * printing the taxes after each one.
 * Usage: mono Checkout.exe ORDER.json STEP [STEP ...]
 * Steps: validate cart order empty cancel return complete-return ping
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalara.AvaTax.RestClient;
using EPiServer;
using EPiServer.AvataxConnector;
using EPiServer.AvataxConnector.Models;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using EPiServer.Core;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Mediachase.BusinessFoundation.Data;
using Mediachase.Commerce;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Orders;
using Newtonsoft.Json;

namespace Checkout
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 when fewer than two arguments are given, otherwise 0. A step whose error Run
        /// catches prints "error: ..." and the remaining steps still run. Any other exception ends
        /// the process.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Checkout.exe ORDER.json STEP [STEP ...]");
                return 2;
            }

            // The initialization engine must run first, because the CheckoutSteps field
            // initializer and its constructor resolve services from ServiceLocator.Current.
            new InitializationEngine(typeof(InitializeAvaTax).Assembly).Initialize();
            // One CheckoutSteps keeps its state across all steps, so their order matters. "empty",
            // "cancel" and "return" use PurchaseOrder, which only "order" sets. "complete-return"
            // uses ReturnForm, which only "return" sets. Out of order they meet null, which Run's
            // filter does not catch.
            var checkout = new CheckoutSteps(File.ReadAllText(args[0]));
            foreach (var step in args.Skip(1))
            {
                Console.WriteLine($"== {step}");
                Console.Write(checkout.Run(step));
            }
            return 0;
        }
    }

    /// <summary>
    /// The shape of the JSON order file. Customer, LineItems and ReturnItems start empty, so keys
    /// missing from the file give empty collections; other missing keys stay null or zero.
    /// </summary>
    public class OrderFile
    {
        /// <summary>
        /// Optional; when present it replaces the manager's configuration before the market,
        /// contact and cart are set up.
        /// </summary>
        public AvataxConfiguration Configuration { get; set; }
        public string Market { get; set; }
        public string Currency { get; set; }
        public string OrderNumber { get; set; }
        /// <summary>
        /// Each key becomes a property name on the customer contact, with its string value.
        /// </summary>
        public Dictionary<string, string> Customer { get; set; } = new Dictionary<string, string>();
        public OrderAddress ShippingAddress { get; set; }
        /// <summary>
        /// Used only on the cart's shipment; NewForm gives return shipments a cost of zero.
        /// </summary>
        public decimal ShippingCost { get; set; }
        public List<Item> LineItems { get; set; } = new List<Item>();
        /// <summary>
        /// The Price of a return item is not used. The "return" step copies the price of the first
        /// LineItems entry with the same Code, so a return code missing from LineItems makes First
        /// throw.
        /// </summary>
        public List<Item> ReturnItems { get; set; } = new List<Item>();

        public class Item
        {
            public string Code { get; set; }
            public decimal Quantity { get; set; }
            public decimal Price { get; set; }
            /// <summary>
            /// When set, the constructor publishes catalog content with this code carrying a
            /// "TaxCode" property; items left null get no content.
            /// </summary>
            public string TaxCode { get; set; }
        }
    }

    /// <summary>The order changes that the platform makes during checkout, with the calculations it runs after each.</summary>
    public class CheckoutSteps
    {
        private readonly OrderFile _file;
        /// <summary>
        /// Resolved when the instance is created, so the same manager serves configuration,
        /// validation, ping and saved-result lookups for every step.
        /// </summary>
        private readonly AvataxManager _manager = ServiceLocator.Current.GetInstance<AvataxManager>();
        private readonly IMarket _market;
        private readonly Currency _currency;

        /// <summary>
        /// The contact is added before the cart is built, because the cart's CustomerId is the
        /// contact's PrimaryKeyId. The cart gets one form holding one shipment with all line items.
        /// </summary>
        public CheckoutSteps(string orderJson)
        {
            _file = JsonConvert.DeserializeObject<OrderFile>(orderJson);
            if (_file.Configuration != null)
                _manager.SetConfiguration(_file.Configuration);
            _currency = new Currency(_file.Currency);
            _market = ServiceLocator.Current.GetInstance<IMarketService>().GetMarket(_file.Market);

            var contact = new ContactEntity();
            contact.Properties.AddRange(_file.Customer.Select(x => new EntityObjectProperty(x.Key, x.Value)));
            CustomerContext.Current.Contacts.Add(contact);
            foreach (var item in _file.LineItems.Where(x => x.TaxCode != null))
            {
                var content = new CatalogContentBase { Code = item.Code };
                content.Property["TaxCode"] = new PropertyData { Value = item.TaxCode };
                ServiceLocator.Current.GetInstance<ContentRepository>().Publish(content);
            }

            Cart = new Cart { Currency = _currency, MarketId = _file.Market, CustomerId = contact.PrimaryKeyId };
            Form = NewForm(new OrderForm(), Cart, _file.LineItems);
            Cart.Forms.Add(Form);
        }

        public Cart Cart { get; }
        public OrderForm Form { get; }
        public PurchaseOrder PurchaseOrder { get; private set; }
        public ReturnOrderForm ReturnForm { get; private set; }

        /// <summary>
        /// Returns printable text ending in a newline. Only ArgumentNullException and AvaTaxError,
        /// either thrown directly or as an inner exception, become an "error:" line; everything
        /// else propagates to Main.
        /// </summary>
        public string Run(string step)
        {
            try
            {
                switch (step)
                {
                    case "validate": return Validate();
                    // The cart step alone also reports the shipping calculator's sales and
                    // shipping tax for each shipment.
                    case "cart": return Calculate(Form) + ShippingTaxes();
                    // Moves the same Form object from the cart to a new purchase order rather than
                    // copying it. Anything stored in the form's properties, such as the tax
                    // document code, therefore carries over, and later requests keep using the
                    // same document. OrderFormId 1 lets the return form refer back to it.
                    case "order":
                        PurchaseOrder = new PurchaseOrder { Currency = _currency, MarketId = Cart.MarketId, CustomerId = Cart.CustomerId, OrderNumber = _file.OrderNumber };
                        Cart.Forms.Remove(Form);
                        PurchaseOrder.Forms.Add(Form);
                        Form.ParentOrderGroup = PurchaseOrder;
                        Form.OrderFormId = 1;
                        return Calculate(Form);
                    // Shipments stay, but they hold no line items afterwards. TaxDocumentFactory
                    // then builds no request, since a shipping-cost line alone does not count.
                    case "empty":
                        foreach (var shipment in Form.Shipments)
                            shipment.LineItems.Clear();
                        PurchaseOrder.IsTaxTotalUpToDate = false;
                        return Calculate(Form);
                    case "cancel":
                        PurchaseOrder.OrderStatus = OrderStatus.Cancelled;
                        return Calculate(Form);
                    case "return":
                        // The return form gets id 2 and points to form 1. Its items take the
                        // order's prices, for example a return of 1 × "A" where line A has price
                        // 10 gets PlacedPrice 10. TaxDocumentFactory then sends that amount
                        // negated, as a return document.
                        ReturnForm = NewForm(new ReturnOrderForm { OrderFormId = 2, OriginalOrderFormId = Form.OrderFormId }, PurchaseOrder,
                            _file.ReturnItems.Select(r => new OrderFile.Item { Code = r.Code, Quantity = r.Quantity, Price = _file.LineItems.First(x => x.Code == r.Code).Price }));
                        PurchaseOrder.ReturnForms.Add(ReturnForm);
                        return CalculateReturn();
                    case "complete-return":
                        ReturnForm.Status = ReturnFormStatus.Complete;
                        return CalculateReturn();
                    case "ping":
                        // Result blocks on the task, so a service error arrives wrapped in an
                        // AggregateException. That is why the catch filter also tests
                        // InnerException.
                        var ping = _manager.PingAvataxService().Result;
                        return $"authenticated: {ping.authenticated}, account: {ping.authenticatedUserName}\n";
                    default: return $"unknown step '{step}'\n";
                }
            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is AvaTaxError || ex.InnerException is AvaTaxError)
            {
                // Prints the inner exception's message when there is one, so a wrapped AvaTaxError
                // shows its own text.
                return $"error: {(ex.InnerException ?? ex).Message}\n";
            }
        }

        /// <summary>
        /// Works for both order and return forms. It builds a single shipment with id 1 that shares
        /// the ShippingAddress object from the file, puts every given item on it, and sets the
        /// parent group.
        /// </summary>
        private T NewForm<T>(T form, IOrderGroup parent, IEnumerable<OrderFile.Item> items) where T : OrderForm
        {
            var shipment = new Shipment { ShipmentId = 1, ShippingAddress = _file.ShippingAddress, ShippingCost = form is ReturnOrderForm ? 0 : _file.ShippingCost };
            foreach (var item in items)
                shipment.LineItems.Add(new LineItem { Code = item.Code, Quantity = item.Quantity, PlacedPrice = item.Price });
            form.Shipments.Add(shipment);
            form.ParentOrderGroup = parent;
            return form;
        }

        /// <summary>
        /// Without a shipping address it reports that and makes no service call. The printed fields
        /// are those of _file.ShippingAddress, the same object the shipment holds, read after
        /// ApplyValidatedAddress has run on the cart.
        /// </summary>
        private string Validate()
        {
            if (_file.ShippingAddress == null)
                return "no shipping address\n";
            var result = _manager.ValidateAddressAsync(_file.ShippingAddress).Result;
            _manager.ApplyValidatedAddress(Cart, result.ValidatedAddress);
            var a = _file.ShippingAddress;
            return $"shipping address: {a.Line1}, {a.City}, {a.RegionCode} {a.PostalCode}, {a.CountryCode}\n";
        }

        private string Calculate(OrderForm form)
        {
            var total = ServiceLocator.Current.GetInstance<IOrderFormCalculator>().GetTaxTotal(form, _market, _currency);
            return Report(form, total);
        }

        private string CalculateReturn()
        {
            var total = ServiceLocator.Current.GetInstance<IReturnOrderFormCalculator>().GetReturnTaxTotal(ReturnForm, _market, _currency);
            return Report(ReturnForm, total);
        }

        private string ShippingTaxes()
        {
            var calculator = ServiceLocator.Current.GetInstance<IShippingCalculator>();
            return string.Concat(Form.Shipments.Select(s =>
                $"shipping calculator, shipment {s.ShipmentId}: sales tax {calculator.GetSalesTax(s, _market, _currency)}, shipping tax {calculator.GetShippingTax(s, _market, _currency)}\n"));
        }

        /// <summary>
        /// Lists each line item's sales tax, each shipment's shipping tax, the total, and the code,
        /// type and status of the saved service response. The document shows "none" when the form
        /// has no stored response.
        /// </summary>
        private string Report(OrderForm form, Money total)
        {
            var lines = form.GetAllLineItems().Select(l => $"line {l.Code} x{l.Quantity}: sales tax {((ILineItemCalculatedAmount)l).SalesTax:0.00}\n");
            var shipments = form.Shipments.Select(s => $"shipment {s.ShipmentId}: shipping tax {((IShipmentCalculatedAmount)s).ShippingTax:0.00}\n");
            var document = _manager.GetSavedTaxResult(form)?.Response;
            return string.Concat(lines.Concat(shipments)) + $"tax total: {total}\ndocument: {document?.code ?? "none"} {document?.type} {document?.status}\n";
        }
    }
}
