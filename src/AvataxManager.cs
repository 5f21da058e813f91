/*
 * Computes, stores and reverses sales tax for commerce order forms by combining an address helper,
 * a tax-document builder that also reads stored results and finds lines, a configuration source
 * and a tax-service client factory. CalculateTaxAsync only returns a result, so a caller must pass
 * it to ApplyCalculatedTaxes to write request, response and per-line and per-shipment tax onto the
 * form. The form's request and response properties are the shared state: the apply and return
 * flows write both, cancellation and line deletion clear the request and keep the latest response,
 * and the reuse checks compare against them. Each operation that reads settings fetches them from
 * the configuration factory when it runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalara.AvaTax.RestClient;
using EPiServer.AvataxConnector.Implementation;
using EPiServer.AvataxConnector.Models;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using EPiServer.Logging;
using EPiServer.ServiceLocation;

namespace EPiServer.AvataxConnector
{
    /// <summary>
    /// Provides AvaTax functionality through AvaTax facades
    /// </summary>
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Transient)]
    public class AvataxManager
    {
        /// <summary>
        /// Addresses are delegated to the address factory. Request building, reading stored results
        /// and line lookup are delegated to the document factory. A fresh service client is taken
        /// from the client factory for each call.
        /// </summary>
        private readonly AddressFactory _addressFactory;
        private readonly AvaTaxConfigurationFactory _avaTaxConfigurationFactory;
        private readonly TaxDocumentFactory _taxDocumentFactory;
        private readonly AvaTaxClientFactory _avaTaxClientFactory;
        /// <summary>
        /// Request, response and service-error logging is gated by EnableLogging, but the
        /// misconfiguration error in CalculateTaxAsync and ping failures are logged regardless.
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(AvataxManager));

        /// <summary>
        /// Resolves the configuration and client factories from the service locator and delegates
        /// to the main constructor.
        /// </summary>
        [Obsolete("Use constructor with AvaTaxClientFactory instead. This will be removed in the next major version.")]
        public AvataxManager(ConfigurationStore configurationStore,
            AddressFactory addressFactory,
            TaxDocumentFactory taxDocumentFactory
            ) : this(ServiceLocator.Current.GetInstance<AvaTaxConfigurationFactory>(), addressFactory, taxDocumentFactory, ServiceLocator.Current.GetInstance<AvaTaxClientFactory>())
        {
        }

        public AvataxManager(AvaTaxConfigurationFactory avaTaxConfigurationFactory,
            AddressFactory addressFactory,
            TaxDocumentFactory taxDocumentFactory,
            AvaTaxClientFactory avaTaxClientFactory)
        {
            _addressFactory = addressFactory;
            _taxDocumentFactory = taxDocumentFactory;
            _avaTaxConfigurationFactory = avaTaxConfigurationFactory;
            _avaTaxClientFactory = avaTaxClientFactory;
        }

        /// <summary>
        /// Allows for address validation prior to calculating taxes
        /// </summary>
        /// <param name="orderAddress"></param>
        /// <returns></returns>
        public Task<ValidateResult> ValidateAddressAsync(IOrderAddress orderAddress)
        {
            return _addressFactory.ValidateAddressAsync(orderAddress);
        }

        /// <summary>
        /// Updates the Commerce order's shipping and billing address valued with the result from address validation
        /// </summary>
        public void ApplyValidatedAddress(IOrderGroup orderGroup, AddressLocationInfo address)
        {
            _addressFactory.UpdateOrderAddresses(orderGroup, address);
        }

        /// <summary>
        /// Used to get saved tax result
        /// </summary>
        /// <param name="orderForm">The order form that contains properties that store the request and response result returned from Avatax.</param>
        /// <returns>The <see cref="GetTaxResult"/>object.</returns>
        public virtual GetTaxResult GetSavedTaxResult(IOrderForm orderForm)
        {
            return _taxDocumentFactory.GetSavedTaxResult(orderForm);
        }

        /// <summary>
        /// Retrieves taxes for a given order
        /// </summary>
        public virtual async Task<GetTaxResult> CalculateTaxAsync(IOrderGroup orderGroup, IOrderForm orderForm, bool saveHistory, bool commit)
        {
            var configuration = GetConfiguration();

            // With calculation disabled an empty result is returned, so applying it zeroes all
            // line and shipment tax and sets TaxTotal to 0.
            if (configuration.DisableCalculation)
            {
                return new GetTaxResult();
            }

            var request = _taxDocumentFactory.CreateTaxRequest(orderGroup, orderForm, saveHistory, commit);

            // A null request from the document factory means no tax document can be built for this
            // form, and the empty result is returned.
            if (request == null)
            {
                return new GetTaxResult();
            }

            // The stored result is loaded before any service call so that it can be reused where
            // the checks below allow.
            var savedTaxResult = _taxDocumentFactory.GetSavedTaxResult(orderForm);
            // A stored response whose status is Cancelled is returned as is, so a voided
            // transaction is not recreated by a later calculation.
            if (savedTaxResult != null && savedTaxResult.Response != null && savedTaxResult.Response.status.HasValue && savedTaxResult.Response.status.Value == DocumentStatus.Cancelled)
            {
                return savedTaxResult;
            }

            if (savedTaxResult?.Request == request)
            {
                if (savedTaxResult?.Response != null)
                {
                    return savedTaxResult;
                }
            }

            GetTaxResult taxResult;

            try
            {
                // Creates or adjusts the transaction for the request's document code; the request
                // and response are paired so that a later call can compare against the stored
                // request.
                var response = await _avaTaxClientFactory.GetClient().CreateOrAdjustTransactionAsync(null, request).ConfigureAwait(false);
                taxResult = new GetTaxResult()
                {
                    Request = request,
                    Response = response
                };

                if (configuration.EnableLogging)
                {
                    _logger.Information($"AVATAX REQUEST:{request}\nAVATAX RESPONSE:{response}");
                }
            }
            catch (AvaTaxError ex)
            {
                // A service error gives an empty result with no request, so applying it stores
                // null request and response properties and zero taxes.
                if (configuration.EnableLogging)
                {
                    _logger.Error($"{ex.error}");
                }
                return new GetTaxResult();
            }
            catch (Exception)
            {
                // Any other failure keeps the request but pairs it with an empty response. The
                // response is not null, so it is stored as text, while its missing lines leave
                // every tax at zero.
                _logger.Error("Avatax is misconfigured.  Please check your configuration in the ava tax ui.");
                return new GetTaxResult()
                {
                    Request = request,
                    Response = new TransactionModel()
                };
            }

            return taxResult;
        }

        /// <summary>
        /// Calculates the return tax.
        /// </summary>
        /// <param name="purchaseOrder">The purchase order</param>
        /// <param name="returnOrderForm">The return order form.</param>
        /// <returns>The decimal.</returns>
        public virtual async Task<decimal> CalculateReturnTaxAsync(IPurchaseOrder purchaseOrder, IReturnOrderForm returnOrderForm)
        {
            var configuration = GetConfiguration();

            // A return form without return line items yields zero without building a request.
            if (configuration.DisableCalculation || !returnOrderForm.GetAllReturnLineItems().Any())
            {
                return default(decimal);
            }

            // The flag is true only for a form that already has a database id. It is passed in the
            // commit position of CreateTaxRequest, while save history is always false here.
            var saveHistory = returnOrderForm.OrderFormId > 0;

            var request = _taxDocumentFactory.CreateTaxRequest(purchaseOrder, returnOrderForm, false, saveHistory);
            if (request == null)
            {
                return default(decimal);
            }

            var savedTaxResult = _taxDocumentFactory.GetSavedTaxResult(returnOrderForm);
            // A stored request equal to the new one under IsSameRequest, with a stored response,
            // is reused without a service call.
            if (IsSameRequest(savedTaxResult?.Request, request) && (savedTaxResult?.Response is not null))
            {
                // The absolute value is taken, so a stored total of -4.50 gives 4.50.
                return Math.Abs(savedTaxResult.Response.totalTax ?? 0);
            }

            try
            {
                var response = await _avaTaxClientFactory.GetClient().CreateOrAdjustTransactionAsync(null, request).ConfigureAwait(false);

                if (configuration.EnableLogging)
                {
                    _logger.Information($"AVATAX REQUEST:{request}\nAVATAX RESPONSE:{response}");
                }

                // Unlike the order flow, this method writes the request and response onto the form
                // itself instead of leaving that to ApplyCalculatedTaxes.
                returnOrderForm.Properties[AvataxConfiguration.AvataxRequestName] = request.ToString();
                returnOrderForm.Properties[AvataxConfiguration.AvataxResponseName] = response.ToString();

                foreach (var line in response.lines)
                {
                    // Response lines are matched to return items by item code. If several items
                    // share a code, only the first is updated, and each response line with that
                    // code overwrites it in turn.
                    var returnLineItem = returnOrderForm.GetAllReturnLineItems().FirstOrDefault(l => l.Code == line.itemCode) as ILineItemCalculatedAmount;
                    if (returnLineItem != null)
                    {
                        // Each line's tax is stored as a positive amount, for example -1.20
                        // becomes 1.20, and the item is marked up to date.
                        returnLineItem.SalesTax = Math.Abs(line.tax ?? 0);
                        returnLineItem.IsSalesTaxUpToDate = true;
                    }
                }

                return Math.Abs(response.totalTax ?? 0);
            }
            catch (AvaTaxError error)
            {
                if (configuration.EnableLogging)
                {
                    _logger.Error(error.error.ToString());
                }
            }

            // Reached only after an AvaTaxError has been handled. Any other exception propagates
            // to the caller.
            return default(decimal);
        }

        /// <summary>
        /// Post a cancellation request to AvaTax.
        /// </summary>
        /// <param name="orderForm">The order form that invokes the cancellation operation.</param>
        /// <param name="cancellationCode">The reason code of the cancellation.</param>
        public virtual async Task<CancelTaxResult> CancelTaxAsync(IOrderForm orderForm, string cancellationCode)
        {
            var taxResult = _taxDocumentFactory.GetSavedTaxResult(orderForm);

            // Without a stored request there is nothing to void, and whatever response was stored
            // is passed back unchanged.
            if (taxResult?.Request == null)
            {
                return new CancelTaxResult()
                {
                    Request = null,
                    Response = taxResult?.Response
                };
            }

            var configuration = GetConfiguration();

            // A return form tied to an original order is voided as a ReturnInvoice unless commit
            // is disabled. In every other case the document type of the stored request is used.
            var type = orderForm is IReturnOrderForm returnOrderForm && returnOrderForm.OriginalOrderFormId.HasValue && !configuration.DisableCommit
                ? DocumentType.ReturnInvoice
                : taxResult.Request.createTransactionModel.type;

            // This record carries the caller's cancellation code into the returned result and the
            // log. The service call below always sends DocVoided as its reason.
            var cancellationRequest = new CancelTaxRequest()
            {
                CompanyCode = taxResult.Request.createTransactionModel.companyCode,
                DocCode = taxResult.Request.createTransactionModel.code,
                DocType = type,
                CancelCode = cancellationCode
            };

            TransactionModel response = null;

            try
            {
                // The company and document code come from the stored request, so the voided
                // document is the one last sent for this form.
                response = await _avaTaxClientFactory.GetClient()
                    .VoidTransactionAsync(
                        taxResult.Request.createTransactionModel.companyCode,
                        taxResult.Request.createTransactionModel.code,
                        type,
                        "",
                        new VoidTransactionModel()
                        {
                            code = VoidReasonCode.DocVoided,
                        }).ConfigureAwait(false);
            }
            catch (AvaTaxError error)
            {
                if (configuration.EnableLogging)
                {
                    _logger.Error(error.error.ToString());
                }
            }

            // Only a successful void clears the stored request and replaces the response. After a
            // service error the form keeps its old values and the result has a null response.
            if (response != null)
            {
                orderForm.Properties[AvataxConfiguration.AvataxRequestName] = null;
                orderForm.Properties[AvataxConfiguration.AvataxResponseName] = response.ToString();
            }

            var cancellationResult = new CancelTaxResult
            {
                Request = cancellationRequest,
                Response = response
            };

            if (configuration.EnableLogging)
            {
                _logger.Information($"AVATAX REQUEST:{cancellationRequest}\nAVATAX RESPONSE:{response}");
            }

            return cancellationResult;
        }

        /// <summary>
        /// Applies the calculated taxes to the order form as the result of calculating taxes.
        /// </summary>
        /// <param name="orderForm">The order form.</param>
        /// <param name="result">The result from calculating taxes.</param>
        public virtual void ApplyCalculatedTaxes(IOrderForm orderForm, GetTaxResult result)
        {
            var response = result.Response;

            // Both properties are overwritten, including with null, so a result without request or
            // response erases what was stored before.
            orderForm.Properties[AvataxConfiguration.AvataxRequestName] = result.Request?.ToString();
            orderForm.Properties[AvataxConfiguration.AvataxResponseName] = response != null ? response.ToString() : null;

            // Every line and shipment tax is reset first, so one missing from the response ends at
            // zero instead of keeping an earlier amount. The up-to-date flags of these reset
            // entries are left as they were.
            foreach (var orderShipment in orderForm.Shipments)
            {
                foreach (var lineItem in orderShipment.LineItems)
                {
                    if (lineItem is ILineItemCalculatedAmount lineItemAmount)
                    {
                        lineItemAmount.SalesTax = 0;
                    }
                }

                if (orderShipment is IShipmentCalculatedAmount shipmentAmount)
                {
                    shipmentAmount.ShippingTax = 0;
                }
            }

            if (response?.lines != null)
            {
                foreach (var line in response.lines)
                {
                    // A response line is first matched to a shipment by its line number and only
                    // otherwise to a line item. A number that resolves to a shipment therefore
                    // never updates an item.
                    if (_taxDocumentFactory.GetShipmentByLineNumber(orderForm, line.lineNumber) is IShipmentCalculatedAmount shipment)
                    {
                        shipment.ShippingTax = line.tax ?? 0;
                        shipment.IsShippingTaxUpToDate = true;
                    }
                    else if (_taxDocumentFactory.GetLineItemByLineNumber(orderForm, line.lineNumber) is ILineItemCalculatedAmount item)
                    {
                        item.SalesTax = line.tax ?? 0;
                        item.IsSalesTaxUpToDate = true;
                    }
                }
            }

            // TaxTotal is the response total as returned, or 0 when there is no response.
            orderForm.Properties["TaxTotal"] = response?.totalTax ?? 0;
        }

        /// <summary>
        /// Determines if the request being built matches the request in the last tax result
        /// </summary>
        public virtual bool IsTaxRequestCurrent(IOrderGroup orderGroup, IOrderForm orderForm, bool? saveHistory = null, bool? commit = null)
        {
            // A form whose request property is missing, not a string or blank is never current,
            // even if a matching request could be built.
            if (!(orderForm.Properties[AvataxConfiguration.AvataxRequestName] is string lastRequest) || string.IsNullOrWhiteSpace(lastRequest))
            {
                return false;
            }

            // A flag left null is tried both ways. With saveHistory null and commit true, the
            // pairs (false, true) and (true, true) are built.
            var saveHistoryValues = saveHistory.HasValue ? new[] { saveHistory.Value } : new[] { false, true };
            var commitValues = commit.HasValue ? new[] { commit.Value } : new[] { false, true };

            var combinations = saveHistoryValues
                .SelectMany(saveHistoryValue => commitValues.Select(commitValue => Tuple.Create(saveHistoryValue, commitValue)))
                .ToList();

            var isRequestCurrent = false;

            // The comparison is against the parsed stored result, and the first flag pair whose
            // rebuilt request passes IsSameRequest ends the search with true.
            var savedTaxResult = _taxDocumentFactory.GetSavedTaxResult(orderForm);

            foreach (var combination in combinations)
            {
                var request = _taxDocumentFactory.CreateTaxRequest(orderGroup, orderForm, combination.Item1, combination.Item2);
                if (request != null)
                {
                    if (IsSameRequest(savedTaxResult?.Request, request))
                    {
                        isRequestCurrent = true;
                        break;
                    }
                }
            }

            return isRequestCurrent;
        }

        public virtual async Task<PingResultModel> PingAvataxService()
        {
            try
            {
                // Returns the service's own ping result when the call succeeds.
                return await _avaTaxClientFactory.GetClient().PingAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
                // Any failure is logged and turned into a result with authenticated set to false
                // and authentication type None, so callers get a value instead of an exception.
                return new PingResultModel()
                {
                    version = "22.5.0",
                    authenticated = false,
                    authenticationType = AuthenticationTypeId.None
                };
            }
        }

        public virtual async Task DeleteAllLines(IOrderForm orderForm)
        {
            var configuration = GetConfiguration();

            try
            {
                var taxResult = _taxDocumentFactory.GetSavedTaxResult(orderForm);
                // A form without a stored request has no transaction to change. If no stored
                // result exists at all, the exception this causes is caught below and logged only
                // when logging is on.
                if (taxResult.Request == null)
                {
                  return;
                }

                // The document type is chosen as in CancelTaxAsync, but the company code here
                // comes from the current configuration rather than from the stored request.
                var type = orderForm is IReturnOrderForm returnOrderForm &&
                    returnOrderForm.OriginalOrderFormId.HasValue && !configuration.DisableCommit
                    ? DocumentType.ReturnInvoice
                    : taxResult.Request.createTransactionModel.type;

                var request = new RemoveTransactionLineModel()
                {
                    companyCode = configuration.CompanyCode,
                    transactionCode = taxResult.Request.createTransactionModel.code,
                    documentType = type,
                    renumber = false,
                    lines = taxResult.Request.createTransactionModel.lines.Where(x => !(x.number.Contains("shipment"))).Select(x => x.number).ToList()
                };

                var response = await _avaTaxClientFactory.GetClient().DeleteLinesAsync("", request).ConfigureAwait(false);

                // On a response the stored request is cleared, which makes IsTaxRequestCurrent
                // return false until taxes are applied again.
                if (response != null)
                {
                    orderForm.Properties[AvataxConfiguration.AvataxRequestName] = null;
                    orderForm.Properties[AvataxConfiguration.AvataxResponseName] = response.ToString();
                }
            }
            catch (Exception ex)
            {
                if (configuration.EnableLogging)
                {
                    // Every failure is swallowed here; with logging off it leaves no trace, and
                    // the form properties stay unchanged.
                    _logger.Error(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Used to get the configuration
        /// </summary>
        public AvataxConfiguration GetConfiguration()
        {
            return _avaTaxConfigurationFactory.GetConfiguration();
        }

        /// <summary>
        /// Updates the configuration
        /// </summary>
        public void SetConfiguration(AvataxConfiguration configuration)
        {
            _avaTaxConfigurationFactory.SetConfiguration(configuration);
        }

        private bool IsSameRequest(CreateOrAdjustTransactionModel request1, CreateOrAdjustTransactionModel request2)
        {
            // Either side lacking a create model counts as different, so a missing stored request
            // is never treated as matching.
            if (request1?.createTransactionModel == null || request2?.createTransactionModel == null)
            {
                return false;
            }

            // The document code, commit flag, type, company code, purchase order number and line
            // count must all be equal before lines are compared.
            if (request1.createTransactionModel.code == request2.createTransactionModel.code
                && request1.createTransactionModel.commit == request2.createTransactionModel.commit
                && request1.createTransactionModel.type == request2.createTransactionModel.type
                && request1.createTransactionModel.companyCode == request2.createTransactionModel.companyCode
                && request1.createTransactionModel.purchaseOrderNo == request2.createTransactionModel.purchaseOrderNo
                && request1.createTransactionModel.lines.Count == request2.createTransactionModel.lines.Count)
            {
                // Every line of the first request needs some line in the second with equal item
                // code, quantity and amount, in any order. Lines are not paired one to one, so [A,
                // A] and [A, B] match when A matches.
                return request1.createTransactionModel.lines.All(l => request2.createTransactionModel.lines.Any(i => i.itemCode == l.itemCode && i.quantity == l.quantity && i.amount == l.amount));
            }

            return false;
        }
    }
}
