/*
 * Checks what platform initialisation, run by the base class constructor, leaves behind: the
 * connector's calculators registered for the tax, order form, return form and shipping interfaces,
 * a seeded configuration, and the request and response meta fields on OrderFormEx.
 */
using System.Linq;
using EPiServer.AvataxConnector;
using EPiServer.AvataxConnector.Implementation;
using EPiServer.AvataxConnector.Models;
using EPiServer.Commerce.Order;
using Mediachase.Commerce.Orders;
using Mediachase.MetaDataPlus.Configurator;
using Xunit;

namespace AvataxConnector.Tests
{
    public class InitializationTests : PlatformTest
    {
        [Fact]
        public void Initialize_RegistersCalculatorsSeedsConfigurationAndAddsMetaFields()
        {
            Assert.IsType<AvaTaxCalculator>(Get<ITaxCalculator>());
            Assert.IsType<AvaOrderFormCalculator>(Get<IOrderFormCalculator>());
            Assert.IsType<AvaReturnOrderFormCalculator>(Get<IReturnOrderFormCalculator>());
            Assert.IsType<AvaShippingCalculator>(Get<IShippingCalculator>());
            // Upper is the seeded default text case that the address validation test expects.
            Assert.Equal("Upper", Get<ConfigurationStore>().GetConfiguration().TextCase);
            var fields = MetaClass.Load(OrderContext.MetaDataContext, "OrderFormEx").MetaFields.Select(x => x.Name);
            // Exactly these two field names in this order must be present, so any other field on
            // the class fails the test.
            Assert.Equal(new[] { AvataxConfiguration.AvataxRequestName, AvataxConfiguration.AvataxResponseName }, fields);
        }
    }
}
