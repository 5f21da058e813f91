/*
 * Converts order, warehouse and customer addresses into AvaTax address shapes, sends addresses to
 * the service for resolution, and writes corrected values back onto order shipments. Order and
 * warehouse addresses become AddressLocationInfo, with empty lines turned into null and the region
 * code preferred over the region name. Validation first builds a ValidateRequest with nulls turned
 * into empty strings, then calls the resolve-address endpoint with the configured text case. It
 * wraps the reply in a ValidateResult whose locationCode is the caller's identifier.
 * UpdateOrderAddresses later uses that locationCode to find the matching shipping addresses.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalara.AvaTax.RestClient;
using EPiServer.AvataxConnector.Models;
using EPiServer.Commerce.Order;
using EPiServer.ServiceLocation;
using Mediachase.Commerce.Customers;

namespace EPiServer.AvataxConnector.Implementation
{
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Singleton)]
    public class AddressFactory
    {
        private readonly AvaTaxClientFactory _avaTaxClientFactory;
        private readonly AvaTaxConfigurationFactory _avataxConfigurationFactory;
        private readonly IFulfillmentWarehouseProcessor _fulfillmentWarehouseProcessor;

        /// <summary>
        /// Ignores both arguments and resolves all three dependencies from the global service
        /// locator instead.
        /// </summary>
        [Obsolete("Use constructor with AvaTaxClientFactory and AvaTaxConfigurationFactory instead. This will be removed in the next major version.")]
        public AddressFactory(ConfigurationStore configurationStore, IFulfillmentWarehouseProcessor fulfillmentWarehouseProcessor) : this(ServiceLocator.Current.GetInstance<AvaTaxClientFactory>(), ServiceLocator.Current.GetInstance<AvaTaxConfigurationFactory>(), ServiceLocator.Current.GetInstance<IFulfillmentWarehouseProcessor>()) { }

        public AddressFactory(AvaTaxClientFactory avaTaxClientFactory, AvaTaxConfigurationFactory avataxConfigurationFactory, IFulfillmentWarehouseProcessor fulfillmentWarehouseProcessor)
        {
            _avaTaxClientFactory = avaTaxClientFactory;
            _avataxConfigurationFactory = avataxConfigurationFactory;
            _fulfillmentWarehouseProcessor = fulfillmentWarehouseProcessor;
        }

        /// <summary>
        /// An empty Line1 or Line2 becomes null rather than an empty string. The region falls back
        /// to RegionName only when RegionCode is null or empty; for example, RegionCode "" with
        /// RegionName "Ontario" gives region "Ontario". locationCode is not set here.
        /// </summary>
        public virtual AddressLocationInfo CreateAddressLocationInfo(IOrderAddress orderAddress)
        {
            return new AddressLocationInfo
            {
                line1 = string.IsNullOrEmpty(orderAddress.Line1) ? null : orderAddress.Line1,
                line2 = string.IsNullOrEmpty(orderAddress.Line2) ? null : orderAddress.Line2,
                line3 = null, // There isn't any corresponding data in the order address
                city = orderAddress.City,
                region = string.IsNullOrEmpty(orderAddress.RegionCode) ? orderAddress.RegionName : orderAddress.RegionCode,
                country = orderAddress.CountryCode,
                postalCode = orderAddress.PostalCode,
                latitude = null, // There isn't any corresponding data in the order address
                longitude = null, // There isn't any corresponding data in the order address
            };
        }

        /// <summary>
        /// Returns null when the processor finds no fulfillment warehouse for the shipment, so
        /// callers must handle null. Otherwise it maps the warehouse contact information with the
        /// same empty-to-null and region-code-first rules as CreateAddressLocationInfo.
        /// </summary>
        public virtual AddressLocationInfo GetShipFromAddressLocationInfo(IShipment shipment)
        {
            var fulfillmentWarehouse = _fulfillmentWarehouseProcessor.GetFulfillmentWarehouse(shipment);
            if (fulfillmentWarehouse == null)
            {
                return null;
            }

            return new AddressLocationInfo
            {
                line1 = string.IsNullOrEmpty(fulfillmentWarehouse.ContactInformation.Line1) ? null : fulfillmentWarehouse.ContactInformation.Line1,
                line2 = string.IsNullOrEmpty(fulfillmentWarehouse.ContactInformation.Line2) ? null : fulfillmentWarehouse.ContactInformation.Line2,
                line3 = null, // There isn't any corresponding data in the warehouse address
                city = fulfillmentWarehouse.ContactInformation.City,
                region = string.IsNullOrEmpty(fulfillmentWarehouse.ContactInformation.RegionCode) ? fulfillmentWarehouse.ContactInformation.RegionName : fulfillmentWarehouse.ContactInformation.RegionCode,
                country = fulfillmentWarehouse.ContactInformation.CountryCode,
                postalCode = fulfillmentWarehouse.ContactInformation.PostalCode,
                latitude = null, // There isn't any corresponding data in the warehouse address
                longitude = null, // There isn't any corresponding data in the warehouse address
            };
        }

        /// <summary>
        /// Scans the shipping addresses of shipments in every form and overwrites each one whose Id
        /// equals address.locationCode, ignoring case; for example, Id "Home" matches locationCode
        /// "HOME". If nothing matches, nothing changes. line3 is not copied and RegionName is left
        /// untouched.
        /// </summary>
        public virtual void UpdateOrderAddresses(IOrderGroup orderGroup, AddressLocationInfo address)
        {
            var orderAddressesToUpdate = orderGroup.Forms.SelectMany(x => x.Shipments).Select(x => x.ShippingAddress).Where(x => string.Equals(x.Id, address.locationCode, StringComparison.OrdinalIgnoreCase));

            foreach (var orderAddress in orderAddressesToUpdate)
            {
                orderAddress.Line1 = address.line1;
                orderAddress.Line2 = address.line2;
                orderAddress.City = address.city;
                orderAddress.PostalCode = address.postalCode;
                orderAddress.CountryCode = address.country;
                orderAddress.RegionCode = address.region;
            }
        }

        /// <summary>
        /// Passes the order address Id as the identifier. CreateValidateResult stores it as
        /// locationCode, which lets UpdateOrderAddresses find the same address later.
        /// </summary>
        public virtual async Task<ValidateResult> ValidateAddressAsync(IOrderAddress orderAddress)
        {
            var request = CreateValidateRequest(orderAddress);
            return await ValidateAddressAsync(request, orderAddress.Id);
        }

        /// <summary>
        /// Customer addresses are identified by Name rather than Id.
        /// </summary>
        public virtual async Task<ValidateResult> ValidateAddressAsync(AddressEntity addressEntity)
        {
            var request = CreateValidateRequest(addressEntity);
            return await ValidateAddressAsync(request, addressEntity.Name);
        }

        /// <summary>
        /// Every null field becomes an empty string and Line3 is always empty; for example, a
        /// source with City null yields City "". Only RegionCode is used, never RegionName, unlike
        /// CreateAddressLocationInfo.
        /// </summary>
        protected internal virtual ValidateRequest CreateValidateRequest(AddressEntity source)
        {
            return new ValidateRequest(source.Line1 ?? string.Empty,
                source.Line2 ?? string.Empty,
                string.Empty,
                source.City ?? string.Empty,
                source.RegionCode ?? string.Empty,
                source.CountryCode ?? string.Empty,
                source.PostalCode ?? string.Empty);
        }

        /// <summary>
        /// Uses the same field mapping as the AddressEntity overload, applied to order addresses.
        /// </summary>
        protected internal virtual ValidateRequest CreateValidateRequest(IOrderAddress source)
        {
            return new ValidateRequest(source.Line1 ?? string.Empty,
                source.Line2 ?? string.Empty,
                string.Empty,
                source.City ?? string.Empty,
                source.RegionCode ?? string.Empty,
                source.CountryCode ?? string.Empty,
                source.PostalCode ?? string.Empty);
        }

        protected internal virtual async Task<ValidateResult> ValidateAddressAsync(ValidateRequest request, string id)
        {
            // A null or unparsable TextCase leaves textcase at default(TextCase) instead of
            // throwing; GetConfiguration itself throws when no configuration is stored.
            System.Enum.TryParse(_avataxConfigurationFactory.GetConfiguration().TextCase, out TextCase textcase);
            // Line3 is sent as an empty string whatever the request holds. The client takes the
            // postal code before the country, so the argument order differs from ValidateRequest's
            // property order.
            var validationResults = await _avaTaxClientFactory.GetClient()
                .ResolveAddressAsync(request.Line1, request.Line2, "", request.City, request.Region, request.PostalCode, request.Country, textcase);
            return CreateValidateResult(validationResults, id);
        }


        /// <summary>
        /// A null response gives a result whose two properties are both null. Otherwise the
        /// resolved address fields are copied and locationCode is set to addressCode, which ties
        /// the validated address back to its source.
        /// </summary>
        protected internal virtual ValidateResult CreateValidateResult(AddressResolutionModel response, string addressCode)
        {
            var result = new ValidateResult
            {
                Response = response,
                ValidatedAddress = response == null ? null : new AddressLocationInfo
                {
                    locationCode = addressCode,
                    line1 = response.address.line1,
                    line2 = response.address.line2,
                    line3 = response.address.line3,
                    city = response.address.city,
                    region = response.address.region,
                    country = response.address.country,
                    postalCode = response.address.postalCode
                }
            };
            return result;
        }
    }
}
