/*
 * Address data object that Json.NET serializes, with the Order values fixing the sequence in which
 * the properties are written. One constructor creates an empty address, and the other copies every
 * field from an existing address.
 */
using Newtonsoft.Json;

namespace EPiServer.AvataxConnector.Models
{
    public class AvataxAddress
    {
        public AvataxAddress()
        {
        }

        /// <summary>
        /// Copies each of the eleven properties one by one; a null source throws
        /// NullReferenceException.
        /// </summary>
        public AvataxAddress(AvataxAddress source)
        {
            AddressCode = source.AddressCode;
            Line1 = source.Line1;
            Line2 = source.Line2;
            Line3 = source.Line3;
            City = source.City;
            Region = source.Region;
            Country = source.Country;
            PostalCode = source.PostalCode;
            Latitude = source.Latitude;
            Longitude = source.Longitude;
            TaxRegionId = source.TaxRegionId;
        }

        /// <summary>
        /// Order values 1 to 11 make Json.NET write the properties in this sequence, from
        /// AddressCode to TaxRegionId.
        /// </summary>
        [JsonProperty(Order = 1)]
        public string AddressCode { get; set; }
        [JsonProperty(Order = 2)]
        public string Line1 { get; set; }
        [JsonProperty(Order = 3)]
        public string Line2 { get; set; }
        [JsonProperty(Order = 4)]
        public string Line3 { get; set; }
        [JsonProperty(Order = 5)]
        public string City { get; set; }
        [JsonProperty(Order = 6)]
        public string Region { get; set; }
        [JsonProperty(Order = 7)]
        public string Country { get; set; }
        [JsonProperty(Order = 8)]
        public string PostalCode { get; set; }
        /// <summary>
        /// Latitude and Longitude are nullable, so an address without coordinates keeps them null
        /// rather than zero.
        /// </summary>
        [JsonProperty(Order = 9)]
        public decimal? Latitude { get; set; }
        [JsonProperty(Order = 10)]
        public decimal? Longitude { get; set; }
        /// <summary>
        /// TaxRegionId is a non-nullable int, so it holds 0 when it is never set.
        /// </summary>
        [JsonProperty(Order = 11)]
        public int TaxRegionId { get; set; }
    }
}
