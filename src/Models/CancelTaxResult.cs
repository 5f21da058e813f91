/*
 * Pairs a cancel request with the transaction model the service returned for it.
 */
using Avalara.AvaTax.RestClient;

namespace EPiServer.AvataxConnector.Models
{
    public class CancelTaxResult
    {
        public CancelTaxRequest Request { get; set; }
        public TransactionModel Response { get; set; }
    }
}
