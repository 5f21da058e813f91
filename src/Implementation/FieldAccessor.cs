/*
 * Reads a named property from a customer contact or a catalog content item and returns it as text,
 * falling back to a caller-supplied default. Both lookups share ConvertToString, which turns null
 * or an empty string into null, passes strings through, formats int, long and Guid values, and throws
 * for any other type. Each lookup then wraps that failure in a new exception that names the field.
 */
using System;
using System.Globalization;
using System.Linq;
using EPiServer.ServiceLocation;
using Mediachase.BusinessFoundation.Data;
using Mediachase.Commerce.Customers;

namespace EPiServer.AvataxConnector.Implementation
{
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Transient)]
    public class FieldAccessor
    {
        /// <summary>
        /// Field names are matched ordinally and ignoring case, so a configured "TaxCode" finds a
        /// property named "taxcode".
        /// </summary>
        private static readonly StringComparer FieldNameComparer = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Obtains the value of the specified field, if it exists, and returns it as a string;
        /// otherwise, it returns the default value passed in.
        /// </summary>
        public virtual string GetCustomerField(ContactEntity contact, string fieldName, string defaultValue)
        {
            var value = defaultValue;

            if (string.IsNullOrEmpty(fieldName))
            {
                // skip out early
                return value;
            }

            // A null contact makes the whole expression null, so the lookup falls through to the
            // default; if several properties share the name ignoring case, the first one wins.
            var property = contact?.Properties.FirstOrDefault(p => FieldNameComparer.Equals(p.Name, fieldName));
            if (property == null)
            {
                return value;
            }

            // default value returned is a string...but EPiServer is NOT storing string values!
            // Return the default value if nothing else makes sense.
            try
            {
                value = ConvertToString(property.Value);
                // ConvertToString yields null for a null or empty value, and the default replaces
                // it here.
                return value ?? defaultValue;
            }
            catch (Exception exc)
            {
                throw new Exception("Invalid AvaTax configuration: customer field '" + fieldName + "' is not a string, integer, or guid.", exc);
            }
        }
        /// <summary>
        /// Obtains the value of the specified field, if it exists, and returns it as a string;
        /// otherwise, it returns the default value passed in.
        /// </summary>
        public virtual string GetCatalogEntryField(EPiServer.Commerce.Catalog.ContentTypes.CatalogContentBase catalogContent, string fieldName, string defaultValue)
        {
            var value = defaultValue;
            if (string.IsNullOrEmpty(fieldName))
            {
                // skip out early
                return value;
            }

            // catalogContent must not be null: it is dereferenced without a check, so a null item
            // throws instead of returning the default.
            var property = catalogContent.Property[fieldName];
            if (property == null)
            {
                return value;
            }

            try
            {
                var convertedValue = ConvertToString(property.Value);

                // ConvertToString never returns an empty string, so this test only skips the null
                // case and keeps the default.
                if (!string.IsNullOrEmpty(convertedValue))
                {
                    value = convertedValue;
                }
            }
            catch (Exception exc)
            {
                throw new Exception("Invalid AvaTax configuration: catalog field '" + fieldName + "' is not a string, integer, or guid.", exc);
            }

            return value;
        }
        /// <summary>
        /// Converts the passed-in value to a string.
        /// Since we never know exactly how EPi will use the underlying database storage, this takes 
        /// into account the different possible datatypes of the underlying value, including returning empty/null strings.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected internal virtual string ConvertToString(object value)
        {
            string result;
            // Null and the empty string both count as no value, so callers can substitute their
            // default.
            if (value == null || value is string && string.IsNullOrEmpty((string)value))
            {
                // no value found...
                return null;
            }
            else if (value is string)
            {
                result = (string)value;
            }
            else if (value is long || value is int)
            {
                // Integers of 32 or 64 bits are formatted; other numeric types fall through to the
                // throw below. 42L becomes "42", and the invariant culture keeps the text
                // independent of the server locale.
                result = Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture);
            }
            else if (value is Guid)
            {
                result = ((Guid)value).ToString("D");
            }
            else
            {
                throw new Exception("Invalid AvaTax configuration: configured field values must be strings, integers, or guids.");
            }

            return result;
        }
    }
}
