/*
 * Registers the connector's calculators and factories with the service container, then at startup
 * makes sure a stored configuration exists and that order forms carry two text meta fields for the
 * AvaTax request and response. ConfigureContainer runs first and registers singleton tax,
 * order-form, return-form and shipping calculators. Its factory lambdas pass one AddressFactory
 * into TaxDocumentFactory and both into AvataxManager, so all of them share one client factory and
 * one configuration factory. Initialize then stores an empty AvataxConfiguration if none exists.
 * It adds the meta fields only when the classic cart or purchase-order provider is in use.
 */
using System.Linq;
using EPiServer.AvataxConnector.Implementation;
using EPiServer.AvataxConnector.Models;
using EPiServer.Commerce.Initialization;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Customers;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Orders;
using Mediachase.MetaDataPlus;
using Mediachase.MetaDataPlus.Configurator;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.AvataxConnector
{
    /// <summary>
    /// Runs after the commerce initialization module, so the order meta data context and providers
    /// exist when Initialize reads them.
    /// </summary>
    [InitializableModule]
    [ModuleDependency(typeof(InitializationModule))]
    public class InitializeAvaTax : IConfigurableModule, IInitializableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            // The last registration for a service type is the one resolved for a single instance,
            // so these replace any earlier calculator registrations.
            context.Services.AddSingleton<ITaxCalculator, AvaTaxCalculator>();
            context.Services.AddSingleton<IOrderFormCalculator, AvaOrderFormCalculator>();
            context.Services.AddSingleton<IReturnOrderFormCalculator, AvaReturnOrderFormCalculator>();
            context.Services.AddSingleton<IShippingCalculator, AvaShippingCalculator>();

            context.Services.AddSingleton<AvataxConfiguration>();
            context.Services.AddSingleton<AvaTaxConfigurationFactory>();
            context.Services.AddSingleton<AvaTaxClientFactory>();
            // The lambda calls the three-argument constructor explicitly; AddressFactory also has
            // a two-argument constructor that resolves its dependencies through the global
            // locator.
            context.Services.AddSingleton<AddressFactory>((serviceProvider) => { 
                var avaTaxClientFactory = serviceProvider.GetRequiredService<AvaTaxClientFactory>();
                var taxConfigurationFactory = serviceProvider.GetRequiredService<AvaTaxConfigurationFactory>();
                var fulfillmentWarehouseProcessor = serviceProvider.GetRequiredService<IFulfillmentWarehouseProcessor>();

                return new AddressFactory(avaTaxClientFactory, taxConfigurationFactory, fulfillmentWarehouseProcessor); 
            });
            // TaxDocumentFactory gets the same singleton AddressFactory, client factory and
            // configuration factory as every other consumer, so all service calls read one
            // configuration source.
            context.Services.AddSingleton<TaxDocumentFactory>((serviceProvider) => {

                var contentRepository = serviceProvider.GetRequiredService<IContentRepository>();
                var referenceConverter = serviceProvider.GetRequiredService<ReferenceConverter>();
                var fieldAccessor = serviceProvider.GetRequiredService<FieldAccessor>();
                var addressFactory = serviceProvider.GetRequiredService<AddressFactory>();
                var avaTaxClientFactory = serviceProvider.GetRequiredService<AvaTaxClientFactory>();
                var taxConfigurationFactory = serviceProvider.GetRequiredService<AvaTaxConfigurationFactory>();
                var marketService = serviceProvider.GetRequiredService<IMarketService>();

                return new TaxDocumentFactory(contentRepository, referenceConverter, fieldAccessor, addressFactory, avaTaxClientFactory, taxConfigurationFactory, marketService); 
            });

            context.Services.AddSingleton<AvataxManager>((serviceProvider) => {
                var avaTaxConfigurationFactory = serviceProvider.GetRequiredService<AvaTaxConfigurationFactory>();
                var avaTaxAddressFactory = serviceProvider.GetRequiredService<AddressFactory>();
                var avaTaxDocumentFactory = serviceProvider.GetRequiredService<TaxDocumentFactory>();
                var avaTaxClientFactory = serviceProvider.GetRequiredService<AvaTaxClientFactory>();

                return new AvataxManager(avaTaxConfigurationFactory, avaTaxAddressFactory, avaTaxDocumentFactory, avaTaxClientFactory); 
            });
        }

        public void Initialize(InitializationEngine context)
        {
            // Storing an empty configuration lets AvaTaxConfigurationFactory.GetConfiguration
            // succeed before any settings are saved, because it throws when the store returns
            // null; the seeded object sets only RequestTimeout and TextCase.
            var configurationStore = context.Locate.Advanced.GetInstance<ConfigurationStore>();
            var configuration = configurationStore.GetConfiguration();
            if (configuration == null)
            {
                configuration = new AvataxConfiguration();
                configurationStore.SetConfiguration(configuration);
            }

            // Without an order meta data context there is nothing to extend, so initialization
            // stops after the configuration step.
            var metaDataContext = OrderContext.MetaDataContext;
            if (metaDataContext == null)
                return;
            var orderProvider = context.Locate.Advanced.GetInstance<IPurchaseOrderProvider>();
            // This is an exact type comparison, so a subclass of PurchaseOrderProvider does not
            // count, while the cart check uses "is" and accepts subclasses; the method returns
            // unless at least one of the two matches.
            var isPurchaseOldOrderProvider = orderProvider.GetType() == typeof(PurchaseOrderProvider);
            if (!(context.Locate.Advanced.GetInstance<ICartProvider>() is CartProvider) && !isPurchaseOldOrderProvider)
                return;

            // If the OrderFormEx meta class cannot be loaded, the two fields are not added.
            var metaClass = MetaClass.Load(metaDataContext, "OrderFormEx");
            if (metaClass != null)
            {
                TryAddStringMetaField(metaDataContext, metaClass, AvataxConfiguration.AvataxRequestName);
                TryAddStringMetaField(metaDataContext, metaClass, AvataxConfiguration.AvataxResponseName);
            }
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        /// <summary>
        /// Loads the meta field by name, or creates it as a LongString in the
        /// Mediachase.Commerce.Orders namespace. It attaches the field only when the class has no
        /// field with the same Id, so a second startup neither creates nor attaches it twice.
        /// </summary>
        private void TryAddStringMetaField(MetaDataContext context, MetaClass metaClass, string name)
        {
            var metaField = MetaField.Load(context, name) ?? MetaField.Create(
                    context,
                    "Mediachase.Commerce.Orders",
                    name, name, name,
                    MetaDataType.LongString,
                    16,
                    true, false, false, false);

            if (metaClass.MetaFields.Any(x => x.Id == metaField.Id))
                return;

            metaClass.AddField(metaField);
        }
    }
}
