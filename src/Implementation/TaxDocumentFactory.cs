/*
 * Builds the create-or-adjust requests that AvataxManager sends for order and return forms, reads
 * back the request and response that it stores on a form, and maps response line numbers to the
 * line items and shipments they stand for. Line items are numbered by their position among the
 * form's line items ("1", "2", ...) and shipments by their position among its shipments
 * ("shipment-1", ...), so the numbers can be resolved again from the form alone. The document code
 * is kept on the form, so every request for one form adjusts the same document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalara.AvaTax.RestClient;
using EPiServer.AvataxConnector.Models;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Order;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.Markets;
using Newtonsoft.Json;

namespace EPiServer.AvataxConnector.Implementation
{
    public class TaxDocumentFactory
    {
        private const string ShipmentLinePrefix = "shipment-";
        private readonly IContentRepository _contentRepository;
        private readonly ReferenceConverter _referenceConverter;
        private readonly FieldAccessor _fieldAccessor;
        private readonly AddressFactory _addressFactory;
        private readonly AvaTaxConfigurationFactory _avaTaxConfigurationFactory;
        private readonly IMarketService _marketService;

        public TaxDocumentFactory(IContentRepository contentRepository, ReferenceConverter referenceConverter, FieldAccessor fieldAccessor,
            AddressFactory addressFactory, AvaTaxClientFactory avaTaxClientFactory, AvaTaxConfigurationFactory avaTaxConfigurationFactory, IMarketService marketService)
        {
            _contentRepository = contentRepository;
            _referenceConverter = referenceConverter;
            _fieldAccessor = fieldAccessor;
            _addressFactory = addressFactory;
            _avaTaxConfigurationFactory = avaTaxConfigurationFactory;
            _marketService = marketService;
        }

        /// <summary>
        /// Returns null when no line item stands in a shipment with a shipping address. A return
        /// form gives a return document with negative amounts. saveHistory or commit makes the
        /// document an invoice; it is committed only when commit is set and DisableCommit is not.
        /// </summary>
        public virtual CreateOrAdjustTransactionModel CreateTaxRequest(IOrderGroup orderGroup, IOrderForm orderForm, bool saveHistory, bool commit)
        {
            var configuration = _avaTaxConfigurationFactory.GetConfiguration();
            var isReturn = orderForm is IReturnOrderForm;
            var sign = isReturn ? -1 : 1;
            var currency = orderGroup.Currency ?? _marketService.GetMarket(orderGroup.MarketId).DefaultCurrency;
            var allLineItems = orderForm.GetAllLineItems().ToList();
            var shipments = orderForm.Shipments.ToList();
            var lines = new List<LineItemModel>();

            foreach (var shipment in shipments.Where(x => x.ShippingAddress != null))
            {
                var addresses = new AddressesModel
                {
                    shipFrom = _addressFactory.GetShipFromAddressLocationInfo(shipment) ?? configuration.OriginAddress,
                    shipTo = _addressFactory.CreateAddressLocationInfo(shipment.ShippingAddress)
                };

                foreach (var lineItem in shipment.LineItems)
                {
                    var catalogContent = GetCatalogContent(lineItem.Code);
                    lines.Add(new LineItemModel
                    {
                        number = (allLineItems.IndexOf(lineItem) + 1).ToString(),
                        itemCode = catalogContent == null ? lineItem.Code : _fieldAccessor.GetCatalogEntryField(catalogContent, configuration.CatalogItemField_ItemCode, lineItem.Code),
                        taxCode = catalogContent == null ? configuration.DefaultItemTaxCode : _fieldAccessor.GetCatalogEntryField(catalogContent, configuration.CatalogItemField_TaxCode, configuration.DefaultItemTaxCode),
                        quantity = lineItem.Quantity,
                        amount = sign * lineItem.GetExtendedPrice(currency).Amount,
                        addresses = addresses
                    });
                }

                if (shipment.ShippingCost != 0)
                {
                    lines.Add(new LineItemModel
                    {
                        number = ShipmentLinePrefix + (shipments.IndexOf(shipment) + 1),
                        itemCode = "Shipping",
                        taxCode = configuration.ShipmentTaxCode,
                        quantity = 1,
                        amount = sign * shipment.ShippingCost,
                        addresses = addresses
                    });
                }
            }

            if (!lines.Any(x => !x.number.StartsWith(ShipmentLinePrefix)))
            {
                return null;
            }

            if (!(orderForm.Properties[AvataxConfiguration.DocumentId] is string code))
            {
                code = Guid.NewGuid().ToString("N");
                orderForm.Properties[AvataxConfiguration.DocumentId] = code;
            }

            var contact = CustomerContext.Current.GetContactById(orderGroup.CustomerId);
            var invoice = saveHistory || commit;
            return new CreateOrAdjustTransactionModel
            {
                createTransactionModel = new CreateTransactionModel
                {
                    code = code,
                    type = isReturn ? (invoice ? DocumentType.ReturnInvoice : DocumentType.ReturnOrder) : (invoice ? DocumentType.SalesInvoice : DocumentType.SalesOrder),
                    commit = commit && !configuration.DisableCommit,
                    companyCode = configuration.CompanyCode,
                    date = DateTime.UtcNow.Date,
                    customerCode = _fieldAccessor.GetCustomerField(contact, configuration.CustomerField_CustomerCode, orderGroup.CustomerId.ToString()),
                    exemptionNo = _fieldAccessor.GetCustomerField(contact, configuration.CustomerField_ExemptionNumber, null),
                    entityUseCode = _fieldAccessor.GetCustomerField(contact, configuration.CustomerField_EntityUseCode, null),
                    businessIdentificationNo = configuration.BusinessIdentificationNumber,
                    purchaseOrderNo = (orderGroup as IPurchaseOrder)?.OrderNumber,
                    currencyCode = currency?.CurrencyCode,
                    lines = lines
                }
            };
        }

        /// <summary>
        /// Parses the request and response text that AvataxManager stored on the form; null when
        /// neither is stored.
        /// </summary>
        public virtual GetTaxResult GetSavedTaxResult(IOrderForm orderForm)
        {
            var request = orderForm.Properties[AvataxConfiguration.AvataxRequestName] as string;
            var response = orderForm.Properties[AvataxConfiguration.AvataxResponseName] as string;
            if (string.IsNullOrWhiteSpace(request) && string.IsNullOrWhiteSpace(response))
            {
                return null;
            }

            return new GetTaxResult
            {
                Request = string.IsNullOrWhiteSpace(request) ? null : JsonConvert.DeserializeObject<CreateOrAdjustTransactionModel>(request),
                Response = string.IsNullOrWhiteSpace(response) ? null : JsonConvert.DeserializeObject<TransactionModel>(response)
            };
        }

        /// <summary>
        /// Null unless the line number is a shipment line's.
        /// </summary>
        public virtual IShipment GetShipmentByLineNumber(IOrderForm orderForm, string lineNumber)
        {
            return lineNumber != null && lineNumber.StartsWith(ShipmentLinePrefix) && int.TryParse(lineNumber.Substring(ShipmentLinePrefix.Length), out var position)
                ? orderForm.Shipments.ElementAtOrDefault(position - 1)
                : null;
        }

        /// <summary>
        /// Null unless the line number is a line item's.
        /// </summary>
        public virtual ILineItem GetLineItemByLineNumber(IOrderForm orderForm, string lineNumber)
        {
            return int.TryParse(lineNumber, out var position) ? orderForm.GetAllLineItems().ElementAtOrDefault(position - 1) : null;
        }

        private CatalogContentBase GetCatalogContent(string code)
        {
            var contentLink = _referenceConverter.GetContentLink(code);
            return contentLink != null && _contentRepository.TryGet<CatalogContentBase>(contentLink, out var content) ? content : null;
        }
    }
}
