/*
 * Holds the account, service and field-mapping settings that ConfigurationStore keeps as JSON and
 * that the client, address and document factories read on each call.
 */
using EPiServer.AvataxConnector.Implementation;
using System;

namespace EPiServer.AvataxConnector.Models
{
    public class AvataxConfiguration
    {
        /// <summary>
        /// Three seconds; the constructor applies it, so a deserialized configuration whose JSON
        /// lacks RequestTimeout keeps this value.
        /// </summary>
        public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromMilliseconds(3000);
        /// <summary>
        /// These are the names of the order-form meta fields that InitializeAvaTax creates at
        /// startup.
        /// </summary>
        public static readonly string AvataxRequestName = "avatax_Request";
        public static readonly string AvataxResponseName = "avatax_Response";
        public static readonly string DocumentId = "avatax_DocumentId";

        public AvataxConfiguration()
        {
            RequestTimeout = DefaultRequestTimeout;
        }

        /// <summary>
        /// Stored as text; AvaTaxClientFactory converts it to an integer on every GetClient call.
        /// </summary>
        public string AccountNumber { get; set; }
        public string LicenseKey { get; set; }
        public string CompanyCode { get; set; }
        public string ServiceUrl { get; set; }
        public bool IsProduction { get; set; }
        public bool EnableLogging { get; set; }
        public TimeSpan RequestTimeout { get; set; }
        public bool DisableCommit { get; set; }
        public bool DisableCalculation { get; set; }
        public string BusinessIdentificationNumber { get; set; }
        public string DefaultItemTaxCode { get; set; }
        public string ShipmentTaxCode { get; set; }
        public string CustomerField_CustomerCode { get; set; }
        public string CustomerField_ExemptionNumber { get; set; }
        public string CustomerField_EntityUseCode { get; set; }
        public string CatalogItemField_ItemCode { get; set; }
        public string CatalogItemField_TaxCode { get; set; }
        /// <summary>
        /// The ship-from address of shipments whose fulfillment warehouse is unknown.
        /// </summary>
        public Avalara.AvaTax.RestClient.AddressLocationInfo OriginAddress { get; set; }
        /// <summary>
        /// Stored as the enum name "Upper"; AddressFactory parses it back with Enum.TryParse, so an
        /// unparsable value becomes default(TextCase).
        /// </summary>
        public string TextCase { get; set; } = Avalara.AvaTax.RestClient.TextCase.Upper.ToString();
    }
}
