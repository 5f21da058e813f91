/*
 * Runs the example checkout through named text steps on CheckoutSteps and checks both the text
 * each step reports and the tax amounts stored on line items, shipments and return lines. Each
 * test gets a freshly initialised platform with an empty data store from the base class, and Order
 * builds the cart from the example JSON after an optional edit, such as a configuration value.
 * Steps called on one CheckoutSteps object act on the same cart and forms in turn, so "cart",
 * "order", "cancel" or "return" see what earlier steps left.
 */
using System.Linq;
using EPiServer.AvataxConnector;
using EPiServer.AvataxConnector.Implementation;
using EPiServer.Commerce.Order;
using EPiServer.Commerce.Order.Internal;
using EPiServer.Shell.Navigation;
using Mediachase.BusinessFoundation.Data;
using Mediachase.Commerce.Customers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AvataxConnector.Tests
{
    public class CheckoutTests : PlatformTest
    {
        /// <summary>
        /// The cast throws InvalidCastException for an item that does not implement
        /// ILineItemCalculatedAmount, so these helpers only suit objects the connector's
        /// calculators produced.
        /// </summary>
        private static decimal Tax(object item) => ((ILineItemCalculatedAmount)item).SalesTax;

        private static decimal ShippingTax(object shipment) => ((IShipmentCalculatedAmount)shipment).ShippingTax;

        [Fact]
        public void Cart_TaxesEachLineAndShipmentAtTheShipToRate()
        {
            var order = Order();
            // The total is line tax plus shipping tax: 3.62 + 0.91 + 0.60 = 5.13.
            Assert.Contains("tax total: 5.13 USD", order.Run("cart"));
            Assert.Equal(new[] { 3.62m, 0.91m }, order.Form.GetAllLineItems().Select(Tax));
            Assert.Equal(0.60m, ShippingTax(order.Form.Shipments.Single()));
            // Running "cart" again prints the shipping calculator's per-shipment split, where
            // sales tax 4.53 is the two line amounts 3.62 + 0.91.
            Assert.Contains("shipping calculator, shipment 1: sales tax 4.53 USD, shipping tax 0.60 USD", order.Run("cart"));
        }

        [Fact]
        public void PurchaseOrder_CommitsInvoice_CancelVoidsIt()
        {
            var order = Order();
            order.Run("cart");
            // The committed document type is SalesInvoice, and "cancel" then reports the same
            // invoice as Cancelled.
            Assert.Contains("SalesInvoice Committed", order.Run("order"));
            Assert.Contains("SalesInvoice Cancelled", order.Run("cancel"));
        }

        [Fact]
        public void EmptiedPurchaseOrder_DeletesDocumentLinesAndZeroesTaxes()
        {
            var order = Order();
            // "order" runs here without a prior "cart" step.
            order.Run("order");
            Assert.Contains("tax total: 0.00 USD", order.Run("empty"));
            var response = Get<AvataxManager>().GetSavedTaxResult(order.Form).Response;
            // After emptying, the saved response holds only the shipment line, so the product
            // lines were removed from the tax document rather than kept at zero.
            Assert.Equal(new[] { "shipment-1" }, response.lines.Select(x => x.lineNumber));
            Assert.Equal(0m, ShippingTax(order.Form.Shipments.Single()));
        }

        [Fact]
        public void Return_TaxesReturnedItems_CompletedReturnKeepsDocument()
        {
            var order = Order();
            order.Run("order");
            Assert.Contains("tax total: 1.81 USD", order.Run("return"));
            Assert.Equal(1.81m, Tax(order.ReturnForm.GetAllReturnLineItems().Single()));
            // Completing the return reports the same 1.81 total and commits a ReturnInvoice rather
            // than recalculating to a different amount.
            var completed = order.Run("complete-return");
            Assert.Contains("tax total: 1.81 USD", completed);
            Assert.Contains("ReturnInvoice Committed", completed);
        }

        [Fact]
        public void Validate_AppliesNormalisedAddressInConfiguredTextCase()
        {
            var order = Order();
            order.Run("validate");
            // With the seeded TextCase of Upper, the normalised street comes back in capitals.
            Assert.Equal("12 MAIN ST", order.Form.Shipments.Single().ShippingAddress.Line1);
            // A new order is built because the text case is read from the order JSON's
            // configuration section.
            order = Order(o => o["configuration"]["TextCase"] = "Mixed");
            order.Run("validate");
            Assert.Equal("Sacramento", order.Form.Shipments.Single().ShippingAddress.City);
        }

        [Fact]
        public void NoShippingAddress_DisabledCalculation_AndWrongKey_GiveZeroTax()
        {
            // Each case on its own yields zero tax instead of an error: no ship-to address,
            // calculation switched off, or a key the service rejects.
            Assert.Contains("tax total: 0.00 USD", Order(o => o.Remove("shippingAddress")).Run("order"));
            Assert.Contains("tax total: 0.00 USD", Order(o => o["configuration"]["DisableCalculation"] = true).Run("cart"));
            var wrongKey = Order(o => o["configuration"]["LicenseKey"] = "WRONG");
            Assert.Contains("tax total: 0.00 USD", wrongKey.Run("cart"));
            // The same wrong key makes "ping" report that it is not authenticated.
            Assert.Contains("authenticated: False", wrongKey.Run("ping"));
        }

        [Fact]
        public void DisableCommit_LeavesPurchaseOrderDocumentSaved()
        {
            // With commits disabled, placing the order leaves the document as a saved SalesOrder
            // instead of a committed SalesInvoice.
            Assert.Contains("SalesOrder Saved", Order(o => o["configuration"]["DisableCommit"] = true).Run("order"));
        }

        [Fact]
        public void UnchangedCart_IsAnsweredFromStoredResult_ChangedCartIsRecalculated()
        {
            var order = Order();
            order.Run("cart");
            var configuration = Get<AvataxManager>().GetConfiguration();
            // Breaking the key after the first calculation means any real service call from here
            // on yields zero.
            configuration.LicenseKey = "WRONG";
            Get<AvataxManager>().SetConfiguration(configuration);
            // Still 5.13, so the unchanged cart was answered from the stored result without
            // calling the service.
            Assert.Contains("tax total: 5.13 USD", order.Run("cart"));
            order.Form.GetAllLineItems().First().Quantity = 3;
            // Clearing the up-to-date flag makes the cart recompute. The changed quantity then no
            // longer matches the stored request, so the service is called, fails with the wrong
            // key and gives 0.00.
            order.Cart.IsTaxTotalUpToDate = false;
            Assert.Contains("tax total: 0.00 USD", order.Run("cart"));
        }

        [Fact]
        public void Configuration_IsReadBackAfterRestart_UnreadableOneIsDeleted()
        {
            Order();
            // Re-initialising must read the stored configuration back, including the origin city
            // from the example order.
            new EPiServer.Framework.Initialization.InitializationEngine(typeof(InitializeAvaTax).Assembly).Initialize();
            Assert.Equal("Seattle", Get<AvataxManager>().GetConfiguration().OriginAddress.city);
            var store = new EPiServer.Data.Dynamic.DynamicDataStoreFactory().GetStore(typeof(SerializedConfiguration));
            var id = EPiServer.Data.Identity.NewIdentity(new System.Guid("2dc45550-a92a-41b7-ba5a-b506adda91aa"));
            // Unparsable JSON is written under the identity the configuration store reads.
            store.Save(new SerializedConfiguration { SerializedValue = "{not json" }, id);
            Assert.Null(Get<ConfigurationStore>().GetConfiguration());
            // Reading it returns null and also deletes the unreadable record.
            Assert.Null(store.Load<SerializedConfiguration>(id));
        }

        [Fact]
        public void MenuProvider_LinksConfigurationAndPingUnderModulePath()
        {
            // Menu items without a URL are dropped, so exactly these two links must remain, in
            // this order.
            var urls = new MenuProvider().GetMenuItems().OfType<UrlMenuItem>().Select(x => x.Url).Where(x => x != null);
            Assert.Equal(new[] { "/EPiServer/AvaTax/AvataxConfiguration", "/EPiServer/AvaTax/AvataxConfiguration/ping" }, urls);
        }

        [Fact]
        public void HashFactory_HashesLengthPrefixedText()
        {
            // Pins the exact hash output for a fixed input, so any change to the length prefixing
            // or hashing fails this test.
            Assert.Equal("7ac1b65bee717261fd2b947f0cc5ef99c55f3c18", new HashFactory().CreateHash("abc"));
        }

        [Fact]
        public void FieldAccessor_FallsBackToDefaultAndRejectsUnsupportedTypes()
        {
            var accessor = new FieldAccessor();
            var contact = new ContactEntity();
            contact.Properties.Add(new EntityObjectProperty("Number", 42L));
            contact.Properties.Add(new EntityObjectProperty("Empty", ""));
            contact.Properties.Add(new EntityObjectProperty("Count", 7));
            contact.Properties.Add(new EntityObjectProperty("Rate", 1.5m));
            // A null contact, a missing property and an empty value each fall back to the given
            // default.
            Assert.Equal("d", accessor.GetCustomerField(null, "Number", "d"));
            Assert.Equal("d", accessor.GetCustomerField(contact, "Missing", "d"));
            Assert.Equal("d", accessor.GetCustomerField(contact, "Empty", "d"));
            // The lookup ignores case, and long and int values come back as their text.
            Assert.Equal("42", accessor.GetCustomerField(contact, "number", "d"));
            Assert.Equal("7", accessor.GetCustomerField(contact, "Count", "d"));
            // Assert.Throws needs the exact type, so a decimal property must raise
            // System.Exception itself, not a subclass.
            Assert.Throws<System.Exception>(() => accessor.GetCustomerField(contact, "Rate", "d"));
        }
    }
}
