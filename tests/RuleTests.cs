/*
 * Tests AvataxManager's rules directly rather than through checkout output: when a stored tax
 * request still matches the cart, that an empty cart never reaches the service, and that a service
 * error yields an empty result instead of an exception.
 */
using System.Linq;
using EPiServer.AvataxConnector;
using EPiServer.AvataxConnector.Models;
using EPiServer.Commerce.Order;
using Xunit;

namespace AvataxConnector.Tests
{
    public class RuleTests : PlatformTest
    {
        [Fact]
        public void IsTaxRequestCurrent_MatchesOnlySameCodeFlagsAndLines()
        {
            var order = Order();
            order.Run("cart");
            var manager = Get<AvataxManager>();
            // The stored request matches only with the same flag values; changing the last flag
            // makes it stale.
            Assert.True(manager.IsTaxRequestCurrent(order.Cart, order.Form, false, false));
            Assert.False(manager.IsTaxRequestCurrent(order.Cart, order.Form, false, true));
            var line = order.Form.GetAllLineItems().First();
            line.PlacedPrice = 26;
            Assert.False(manager.IsTaxRequestCurrent(order.Cart, order.Form, false, false));
            // Restoring the price isolates the next check to the removed line alone.
            line.PlacedPrice = 25;
            order.Form.Shipments.Single().LineItems.Remove(line);
            Assert.False(manager.IsTaxRequestCurrent(order.Cart, order.Form, false, false));
        }

        [Fact]
        public void EmptyCart_GivesZeroWithoutServiceCall()
        {
            var order = Order(o => o["lineItems"].Replace(new Newtonsoft.Json.Linq.JArray()));
            Assert.Contains("tax total: 0.00 USD", order.Run("cart"));
            // No request was stored on the form, showing that nothing was sent for a cart without
            // lines.
            Assert.Null(order.Form.Properties[AvataxConfiguration.AvataxRequestName]);
        }

        [Fact]
        public void ServiceError_GivesEmptyResult()
        {
            var order = Order(o => o["configuration"]["CompanyCode"] = "UNKNOWN");
            // Result blocks on the async call. An unknown company code makes the service fail, and
            // both Request and Response come back null.
            var result = Get<AvataxManager>().CalculateTaxAsync(order.Cart, order.Form, false, false).Result;
            Assert.Null(result.Request);
            Assert.Null(result.Response);
        }
    }
}
