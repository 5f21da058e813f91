/*
 * Persists the single connector configuration as one JSON string in the dynamic data store under a
 * fixed identity. GetConfiguration loads that record and deserializes it, returning null when
 * nothing usable is stored. SetConfiguration serializes the configuration and saves it under the
 * same identity, replacing the previous value.
 */
using EPiServer.AvataxConnector.Models;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.ServiceLocation;
using Newtonsoft.Json;
using System;

namespace EPiServer.AvataxConnector.Implementation
{
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Singleton)]
    public class ConfigurationStore
    {
        private readonly DynamicDataStoreFactory _storeFactory;
        /// <summary>
        /// This field initializer reads the static _configurationId; static fields are initialized
        /// before any instance exists, so declaring the static field afterwards is fine.
        /// </summary>
        private readonly Identity _configurationIdentity = Identity.NewIdentity(_configurationId);
        private static readonly Guid _configurationId = new Guid("2dc45550-a92a-41b7-ba5a-b506adda91aa");

        public ConfigurationStore(DynamicDataStoreFactory storeFactory)
        {
            _storeFactory = storeFactory;
        }

        public virtual AvataxConfiguration GetConfiguration()
        {
            // The store is opened on each call and disposed when the using block ends.
            using (var store = _storeFactory.CreateStore(typeof(SerializedConfiguration)))
            {
                var savedConfiguration = store.Load<SerializedConfiguration>(_configurationIdentity);
                // A missing record and a record saved from a null configuration both return null,
                // which InitializeAvaTax treats as no configuration.
                if (savedConfiguration?.SerializedValue == null)
                {
                    return null;
                }

                try
                {
                    return JsonConvert.DeserializeObject<AvataxConfiguration>(savedConfiguration.SerializedValue);
                }
                catch
                {
                    // Somehow we ended up with saved settings that are not possible to deserialize. Deleting them 
                    // so that it's possible to save new settings.
                    store.Delete(_configurationIdentity);
                    return null;
                }
            }
        }

        /// <summary>
        /// Passing null saves a record with a null SerializedValue. GetConfiguration reads that
        /// back as null, so AvaTaxConfigurationFactory.GetConfiguration then throws.
        /// </summary>
        public virtual void SetConfiguration(AvataxConfiguration configuration)
        {
            var serializedValue = new SerializedConfiguration
            {
                SerializedValue = configuration == null ? null : JsonConvert.SerializeObject(configuration, Formatting.None)
            };

            using (var store = _storeFactory.GetStore(typeof(SerializedConfiguration)))
            {
                store.Save(serializedValue, _configurationIdentity);
            }
        }
    }
}
