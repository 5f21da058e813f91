/*
 * Holds the address lines, city, region, country and postal code for one resolution call;
 * AddressFactory fills it with empty strings in place of nulls and passes its fields to the
 * client.
 */
using Newtonsoft.Json;

namespace EPiServer.AvataxConnector.Models
{
    public class ValidateRequest
    {
        public ValidateRequest() { }
              
        /// <summary>
        /// Copy constructor chaining to the full constructor; it reads the source's properties
        /// without a null check, so a null source throws.
        /// </summary>
        public ValidateRequest(ValidateRequest source) : this(source.Line1, source.Line2, source.Line3, source.City, source.Region, source.Country, source.PostalCode) { }

        public ValidateRequest(string line1, string line2, string line3, string city, string region, string country, string postalCode)
        {
            Line1 = line1;
            Line2 = line2;
            Line3 = line3;
            City = city;
            Region = region;
            Country = country;
            PostalCode = postalCode;
        }
                
        /// <summary>
        /// JsonProperty Order fixes the serialized field order from Line1 through PostalCode,
        /// regardless of the order in which the properties are declared.
        /// </summary>
        [JsonProperty(Order = 1)]
        public virtual string Line1 { get; set; }
        [JsonProperty(Order = 2)]
        public virtual string Line2 { get; set; }
        [JsonProperty(Order = 3)]
        public virtual string Line3 { get; set; }
        [JsonProperty(Order = 4)]
        public virtual string City { get; set; }
        [JsonProperty(Order = 5)]
        public virtual string Region { get; set; }
        [JsonProperty(Order = 6)]
        public virtual string Country { get; set; }
        [JsonProperty(Order = 7)]
        public virtual string PostalCode { get; set; }
    }
}
