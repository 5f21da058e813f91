/*
 * Thin wrapper over ConfigurationStore. Reads turn a missing or unreadable stored configuration
 * into an exception, so callers never receive null, and writes pass straight through.
 */
using EPiServer.AvataxConnector.Models;
using System;

namespace EPiServer.AvataxConnector.Implementation
{
    public class AvaTaxConfigurationFactory
    {
        private readonly ConfigurationStore _configurationStore;

        public AvaTaxConfigurationFactory(ConfigurationStore configurationStore)
        {
            _configurationStore = configurationStore;
        }

        public AvataxConfiguration GetConfiguration()
        {
            var configuration = _configurationStore.GetConfiguration();
            return configuration ?? throw new Exception("No AvaTax configuration exists.");
        }

        public void SetConfiguration(AvataxConfiguration configuration)
        {
            _configurationStore.SetConfiguration(configuration);
        }
    }
}
