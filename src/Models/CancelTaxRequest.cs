/*
 * Describes a request to cancel a tax document: company and document identifiers, an optional
 * document type, and a cancel code held as text.
 */
using Avalara.AvaTax.RestClient;

namespace EPiServer.AvataxConnector.Models
{
    public class CancelTaxRequest
    {
        public virtual string CompanyCode { get; set; }
        public virtual DocumentType? DocType { get; set; }
        public virtual string DocCode { get; set; }
        public virtual string CancelCode { get; set; }
        public virtual string DocId { get; set; }

        /// <summary>
        /// Known cancel-code strings; CancelCode is a plain string, so nothing in this model limits
        /// it to these values.
        /// </summary>
        public static class CancelCodeValues
        {
            public static readonly string Unspecified = "Unspecified";
            public static readonly string PostFailed = "PostFailed";
            public static readonly string DocDeleted = "DocDeleted";
            public static readonly string DocVoided = "DocVoided";
            public static readonly string AdjustmentCancelled = "AdjustmentCancelled";
        }
    }
}
