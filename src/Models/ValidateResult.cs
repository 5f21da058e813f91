/*
 * Pairs the raw address-resolution response with the address that
 * AddressFactory.CreateValidateResult builds from it.
 */
using Avalara.AvaTax.RestClient;

namespace EPiServer.AvataxConnector.Models
{
    public class ValidateResult
    {
        public AddressLocationInfo ValidatedAddress { get; set; }
        public AddressResolutionModel Response { get; set; }
    }
}
