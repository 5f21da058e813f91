/*
 * Stand-in for the commerce platform (host): order meta data and providers, warehouses, customer
 * contacts, catalog content, the shell menu types, and the commerce initialization module that
 * registers these services and creates the "OrderFormEx" meta class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Calculator;
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using Mediachase.BusinessFoundation.Data;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Inventory;
using Mediachase.Commerce.Markets;
using Mediachase.Commerce.Orders;
using Mediachase.MetaDataPlus;
using Mediachase.MetaDataPlus.Configurator;
using Microsoft.Extensions.DependencyInjection;

namespace Mediachase.MetaDataPlus
{
    public class MetaDataContext
    {
        internal List<MetaClass> Classes { get; } = new List<MetaClass>();
        internal List<MetaField> Fields { get; } = new List<MetaField>();
    }
}

namespace Mediachase.MetaDataPlus.Configurator
{
    public enum MetaDataType { ShortString, LongString, Integer, Decimal, Boolean }

    public class MetaClass
    {
        public MetaClass(MetaDataContext context, string name)
        {
            Name = name;
            context.Classes.Add(this);
        }

        public string Name { get; }
        public List<MetaField> MetaFields { get; } = new List<MetaField>();

        public static MetaClass Load(MetaDataContext context, string name) => context.Classes.FirstOrDefault(x => x.Name == name);

        public void AddField(MetaField field) => MetaFields.Add(field);
    }

    public class MetaField
    {
        public int Id { get; private set; }
        public string Namespace { get; private set; }
        public string Name { get; private set; }
        public MetaDataType DataType { get; private set; }
        public int Length { get; private set; }

        public static MetaField Load(MetaDataContext context, string name) => context.Fields.FirstOrDefault(x => x.Name == name);

        /// <summary>
        /// The friendly name, description and the allowNulls, multiLanguageValue, allowSearch and
        /// isEncrypted flags are ignored in this stub, and the field is kept only in the in-memory
        /// context. The platform's meta field keeps these settings and stores the field in the
        /// database.
        /// </summary>
        public static MetaField Create(MetaDataContext context, string metaNamespace, string name, string friendlyName, string description,
            MetaDataType dataType, int length, bool allowNulls, bool multiLanguageValue, bool allowSearch, bool isEncrypted)
        {
            var field = new MetaField { Id = context.Fields.Count + 1, Namespace = metaNamespace, Name = name, DataType = dataType, Length = length };
            context.Fields.Add(field);
            return field;
        }
    }
}

namespace Mediachase.Commerce.Orders
{
    public interface ICartProvider { }

    public interface IPurchaseOrderProvider { }

    public class CartProvider : ICartProvider { }

    public class PurchaseOrderProvider : IPurchaseOrderProvider { }

    public class OrderContext
    {
        public static MetaDataContext MetaDataContext { get; set; }
    }
}

namespace Mediachase.Commerce.Inventory
{
    public class WarehouseContactInformation
    {
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string RegionCode { get; set; }
        public string RegionName { get; set; }
        public string CountryCode { get; set; }
        public string PostalCode { get; set; }
    }

    public class Warehouse
    {
        public string Code { get; set; }
        public WarehouseContactInformation ContactInformation { get; set; } = new WarehouseContactInformation();
    }
}

namespace EPiServer.Commerce.Order
{
    public interface IFulfillmentWarehouseProcessor
    {
        Warehouse GetFulfillmentWarehouse(IShipment shipment);
    }

    /// <summary>Finds the warehouse named by the shipment's warehouse code, or none.</summary>
    public class FulfillmentWarehouseProcessor : IFulfillmentWarehouseProcessor
    {
        public List<Warehouse> Warehouses { get; } = new List<Warehouse>();

        public Warehouse GetFulfillmentWarehouse(IShipment shipment) => Warehouses.FirstOrDefault(x => x.Code == shipment.WarehouseCode);
    }
}

namespace Mediachase.BusinessFoundation.Data
{
    public class EntityObjectProperty
    {
        public EntityObjectProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; set; }
    }
}

namespace Mediachase.Commerce.Customers
{
    public class ContactEntity
    {
        public Guid PrimaryKeyId { get; set; } = Guid.NewGuid();
        public List<EntityObjectProperty> Properties { get; } = new List<EntityObjectProperty>();
    }

    public class AddressEntity
    {
        public string Name { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string RegionCode { get; set; }
        public string CountryCode { get; set; }
        public string PostalCode { get; set; }
    }

    /// <summary>Customer contacts kept in memory.</summary>
    public class CustomerContext
    {
        public static CustomerContext Current { get; } = new CustomerContext();

        public List<ContactEntity> Contacts { get; } = new List<ContactEntity>();

        public ContactEntity GetContactById(Guid contactId) => Contacts.FirstOrDefault(x => x.PrimaryKeyId == contactId);
    }
}

namespace EPiServer.Core
{
    public class ContentReference
    {
        public ContentReference(int id) => ID = id;

        public int ID { get; }
    }

    public class PropertyData
    {
        public object Value { get; set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, PropertyData> _properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string name]
        {
            get => _properties.TryGetValue(name, out var property) ? property : null;
            set => _properties[name] = value;
        }
    }
}

namespace EPiServer.Commerce.Catalog.ContentTypes
{
    public class CatalogContentBase
    {
        public ContentReference ContentLink { get; set; }
        public string Code { get; set; }
        public PropertyDataCollection Property { get; } = new PropertyDataCollection();
    }
}

namespace EPiServer
{
    public interface IContentRepository
    {
        bool TryGet<T>(ContentReference contentLink, out T content) where T : class;
    }

    /// <summary>Catalog content kept in memory; Publish gives new content its link.</summary>
    public class ContentRepository : IContentRepository
    {
        internal List<CatalogContentBase> Items { get; } = new List<CatalogContentBase>();

        public ContentReference Publish(CatalogContentBase content)
        {
            content.ContentLink = new ContentReference(Items.Count + 1);
            Items.Add(content);
            return content.ContentLink;
        }

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : class
        {
            content = Items.FirstOrDefault(x => x.ContentLink.ID == contentLink?.ID) as T;
            return content != null;
        }
    }
}

namespace Mediachase.Commerce.Catalog
{
    /// <summary>
    /// In this stub, GetContentLink gives null for a code that no catalog content has. The
    /// platform's reference converter gives ContentReference.EmptyReference instead.
    /// </summary>
    public class ReferenceConverter
    {
        private readonly EPiServer.ContentRepository _contentRepository;

        public ReferenceConverter(EPiServer.ContentRepository contentRepository) => _contentRepository = contentRepository;

        /// <summary>Null when no catalog content has the code.</summary>
        public virtual ContentReference GetContentLink(string code) => _contentRepository.Items.FirstOrDefault(x => x.Code == code)?.ContentLink;
    }
}

namespace EPiServer.Shell
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MenuProviderAttribute : Attribute { }

    public static class Paths
    {
        public static string ToResource(string moduleName, string resource) => $"/EPiServer/{moduleName}/{resource}";
    }
}

namespace EPiServer.Shell.Navigation
{
    public class MenuItem
    {
        public MenuItem(string text, string path, string url)
        {
            Text = text;
            Path = path;
            Url = url;
        }

        public string Text { get; }
        public string Path { get; }
        public string Url { get; }
    }

    public class UrlMenuItem : MenuItem
    {
        public UrlMenuItem(string text, string path, string url) : base(text, path, url) { }
    }

    /// <summary>A heading for the items below its path; it has no link of its own.</summary>
    public class SectionMenuItem : UrlMenuItem
    {
        public SectionMenuItem(string text, string path) : base(text, path, null) { }
    }

    public interface IMenuProvider
    {
        IEnumerable<MenuItem> GetMenuItems();
    }
}

namespace EPiServer.Commerce.Initialization
{
    /// <summary>
    /// Registers the platform's services with their default implementations and creates the order
    /// meta data context with the "OrderFormEx" meta class.
    /// </summary>
    [InitializableModule]
    public class InitializationModule : IConfigurableModule
    {
        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<DynamicDataStoreFactory>();
            context.Services.AddSingleton<EPiServer.ContentRepository>();
            context.Services.AddSingleton<EPiServer.IContentRepository>(s => s.GetRequiredService<EPiServer.ContentRepository>());
            context.Services.AddSingleton<ReferenceConverter>();
            context.Services.AddSingleton<IMarketService, MarketService>();
            context.Services.AddSingleton<FulfillmentWarehouseProcessor>();
            context.Services.AddSingleton<IFulfillmentWarehouseProcessor>(s => s.GetRequiredService<FulfillmentWarehouseProcessor>());
            context.Services.AddSingleton<ILineItemCalculator, DefaultLineItemCalculator>();
            context.Services.AddSingleton<IReturnLineItemCalculator, DefaultLineItemCalculator>();
            context.Services.AddSingleton<ICartProvider, CartProvider>();
            context.Services.AddSingleton<IPurchaseOrderProvider, PurchaseOrderProvider>();
        }

        public void Initialize(InitializationEngine context)
        {
            OrderContext.MetaDataContext = new MetaDataContext();
            new MetaClass(OrderContext.MetaDataContext, "OrderFormEx");
        }

        public void Uninitialize(InitializationEngine context) { }
    }
}
