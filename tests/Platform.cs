using System.IO;
using Checkout;
using EPiServer.AvataxConnector;
using EPiServer.Data.Dynamic;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AvataxConnector.Tests
{
    /// <summary>Starts the platform stand-in on an empty data store before each test.</summary>
    public abstract class PlatformTest
    {
        protected PlatformTest()
        {
            File.Delete(new DynamicDataStoreFactory().FilePath);
            new InitializationEngine(typeof(InitializeAvaTax).Assembly).Initialize();
        }

        protected static T Get<T>() => ServiceLocator.Current.GetInstance<T>();

        /// <summary>The example order, changed by the caller before the cart is built.</summary>
        protected static CheckoutSteps Order(System.Action<JObject> change = null)
        {
            var order = JObject.Parse(File.ReadAllText("order.json"));
            change?.Invoke(order);
            return new CheckoutSteps(order.ToString());
        }
    }
}
