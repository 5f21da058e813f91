/*
 * Replacement for the tax service's client package: the request and response models and enums
 * that the connector reads and writes. Every model prints as JSON from ToString(), so it can be
 * stored as text and read back with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Avalara.AvaTax.RestClient
{
    public enum AvaTaxEnvironment { Sandbox, Production }

    /// <summary>
    /// Only four of the library's document types exist in this stub.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DocumentType { SalesOrder, SalesInvoice, ReturnOrder, ReturnInvoice }

    /// <summary>
    /// Only four statuses exist here; the library has more, such as Posted and Adjusted.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DocumentStatus { Temporary, Saved, Committed, Cancelled }

    public enum VoidReasonCode { Unspecified, PostFailed, DocDeleted, DocVoided, AdjustmentCancelled }

    public enum AuthenticationTypeId { None, AccountIdLicenseKey }

    public enum TextCase { Upper, Mixed }

    public abstract class JsonModel
    {
        public override string ToString() => JsonConvert.SerializeObject(this, Formatting.None);
    }

    public class AddressLocationInfo : JsonModel
    {
        public string locationCode { get; set; }
        public string line1 { get; set; }
        public string line2 { get; set; }
        public string line3 { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        public string country { get; set; }
        public string postalCode { get; set; }
        public decimal? latitude { get; set; }
        public decimal? longitude { get; set; }
    }

    public class AddressesModel : JsonModel
    {
        public AddressLocationInfo shipFrom { get; set; }
        public AddressLocationInfo shipTo { get; set; }
    }

    public class LineItemModel : JsonModel
    {
        public string number { get; set; }
        public decimal? quantity { get; set; }
        public decimal? amount { get; set; }
        public string taxCode { get; set; }
        public string itemCode { get; set; }
        public AddressesModel addresses { get; set; }
    }

    public class CreateTransactionModel : JsonModel
    {
        public string code { get; set; }
        public List<LineItemModel> lines { get; set; }
        public DocumentType? type { get; set; }
        public string companyCode { get; set; }
        public DateTime date { get; set; }
        public string customerCode { get; set; }
        public string entityUseCode { get; set; }
        public string exemptionNo { get; set; }
        public string businessIdentificationNo { get; set; }
        public string purchaseOrderNo { get; set; }
        public AddressesModel addresses { get; set; }
        public bool? commit { get; set; }
        public string currencyCode { get; set; }
    }

    public class CreateOrAdjustTransactionModel : JsonModel
    {
        public CreateTransactionModel createTransactionModel { get; set; }
    }

    public class TransactionLineModel : JsonModel
    {
        public string lineNumber { get; set; }
        public string itemCode { get; set; }
        public string taxCode { get; set; }
        public decimal? lineAmount { get; set; }
        public decimal? tax { get; set; }
    }

    public class TransactionModel : JsonModel
    {
        public string code { get; set; }
        public string companyCode { get; set; }
        public DocumentType? type { get; set; }
        public DocumentStatus? status { get; set; }
        public string currencyCode { get; set; }
        public decimal? totalAmount { get; set; }
        public decimal? totalTax { get; set; }
        public List<TransactionLineModel> lines { get; set; }
    }

    public class RemoveTransactionLineModel : JsonModel
    {
        public string companyCode { get; set; }
        public string transactionCode { get; set; }
        public DocumentType? documentType { get; set; }
        public List<string> lines { get; set; }
        public bool? renumber { get; set; }
    }

    public class VoidTransactionModel : JsonModel
    {
        public VoidReasonCode? code { get; set; }
    }

    public class PingResultModel : JsonModel
    {
        public string version { get; set; }
        public bool? authenticated { get; set; }
        public AuthenticationTypeId? authenticationType { get; set; }
        public string authenticatedUserName { get; set; }
        public int? authenticatedAccountId { get; set; }
    }

    /// <summary>
    /// Only the echoed address is modeled; the library's result also carries validated addresses
    /// and messages.
    /// </summary>
    public class AddressResolutionModel : JsonModel
    {
        public AddressLocationInfo address { get; set; }
    }

    /// <summary>
    /// Here code and message sit directly on the error result; in the library they sit in a nested
    /// error object, where the code is an enum.
    /// </summary>
    public class ErrorResult : JsonModel
    {
        public string code { get; set; }
        public string message { get; set; }
    }

    public class AvaTaxError : Exception
    {
        public AvaTaxError(ErrorResult error) : base(error.message) => this.error = error;

        public ErrorResult error { get; }
    }
}
