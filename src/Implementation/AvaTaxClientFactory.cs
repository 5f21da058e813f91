/*
 * Builds one production and one sandbox AvaTax client when constructed. On each GetClient call it
 * picks one by the current IsProduction setting and attaches the stored account number and license
 * key. Because the configuration is read on every call, saved settings take effect without
 * rebuilding this singleton.
 */
using Avalara.AvaTax.RestClient;
using EPiServer.ServiceLocation;
using System;
using System.Reflection;

namespace EPiServer.AvataxConnector.Implementation
{
    [ServiceConfiguration(Lifecycle = ServiceInstanceScope.Singleton)]
    public class AvaTaxClientFactory
    {
        private AvaTaxClient _avaTaxClientProd;
        private AvaTaxClient _avaTaxClientSandbox;
        private AvaTaxConfigurationFactory _configurationFactory;

        public AvaTaxClientFactory(AvaTaxConfigurationFactory configurationFactory)
        {
            _configurationFactory = configurationFactory;

            string applicationName = string.Empty;
            try
            {
                // The application name is the assembly name followed by a major.minor.build
                // version; a placeholder is used if reading it throws.
                var assemblyName = Assembly.GetExecutingAssembly().GetName();
                applicationName = assemblyName.Name + " " + assemblyName.Version.ToString(3);
            }
            catch { applicationName = "EPiServer.AvataxConnector ?.?.?"; }
            var serviceVersion = "2.0";
            _avaTaxClientProd = new AvaTaxClient(applicationName, serviceVersion, Environment.MachineName, AvaTaxEnvironment.Production);
            _avaTaxClientSandbox = new AvaTaxClient(applicationName, serviceVersion, Environment.MachineName, AvaTaxEnvironment.Sandbox);
        }

        public AvaTaxClient GetClient()
        {
            var configuration = _configurationFactory.GetConfiguration();
            // Convert.ToInt32 turns a null AccountNumber into 0 and throws FormatException for
            // non-numeric text, so a freshly seeded configuration yields account 0.
            return configuration.IsProduction
                ? _avaTaxClientProd.WithSecurity(Convert.ToInt32(configuration.AccountNumber), configuration.LicenseKey)
                : _avaTaxClientSandbox.WithSecurity(Convert.ToInt32(configuration.AccountNumber), configuration.LicenseKey);
        }
    }
}
