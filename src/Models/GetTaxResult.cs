/*
 * Pairs the create-or-adjust transaction request with the transaction model the service returned
 * for it.
 */
using Avalara.AvaTax.RestClient;

namespace EPiServer.AvataxConnector.Models
{
    public class GetTaxResult
    {
        public virtual CreateOrAdjustTransactionModel Request { get; set; }
        public virtual TransactionModel Response { get; set; }
    }
}
