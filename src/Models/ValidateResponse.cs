/*
 * Models a validation reply as a normalized address plus a list of service messages.
 */
using System.Collections.Generic;

namespace EPiServer.AvataxConnector.Models
{
    public class ValidateResponse
    {
        public virtual AddressData Address { get; set; }
        public virtual List<AvataxMessage> Messages { get; set; }

        /// <summary>
        /// A nested address shape with county, FIPS code, carrier route and PostNet alongside the
        /// postal fields; every value is a string.
        /// </summary>
        public class AddressData
        {
            public virtual string Line2 { get; set; }
            public virtual string Line3 { get; set; }
            public virtual string City { get; set; }
            public virtual string Region { get; set; }
            public virtual string Country { get; set; }
            public virtual string AddressType { get; set; }
            public virtual string PostalCode { get; set; }
            public virtual string County { get; set; }
            public virtual string FipsCode { get; set; }
            public virtual string CarrierRoute { get; set; }
            public virtual string PostNet { get; set; }
        }
    }
}
