using System.Collections.Specialized;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer.AvataxConnector;
using EPiServer.AvataxConnector.Controllers;
using Avalara.AvaTax.RestClient;
using Xunit;

namespace AvataxConnector.Tests
{
    public class ControllerTests : PlatformTest
    {
        private class Request : HttpRequestBase
        {
            private readonly NameValueCollection _form;
            public Request(NameValueCollection form) => _form = form;
            public override NameValueCollection Form => _form;
        }

        private class Context : HttpContextBase
        {
            private readonly HttpRequestBase _request;
            public Context(HttpRequestBase request) => _request = request;
            public override HttpRequestBase Request => _request;
        }

        [Fact]
        public void Update_SavesPostedFields_IndexShowsThem_PingAuthenticates()
        {
            var form = new NameValueCollection { { "accountNumber", " 1100012345 " }, { "licenseKey", "A1B2C3D4E5F60718" }, { "companyCode", "DEFAULT" }, { "addressCity", "Tacoma" }, { "disableCommit", "true" }, { "requestTimeout", "5000" } };
            var controller = new AvataxConfigurationController();
            controller.ControllerContext = new ControllerContext(new Context(new Request(form)), new RouteData(), controller);
            controller.Update();
            var model = (EPiServer.AvataxConnector.Models.AvataxConfiguration)((ViewResult)controller.Index()).Model;
            Assert.Equal("1100012345", model.AccountNumber);
            Assert.Equal("Tacoma", model.OriginAddress.city);
            Assert.True(model.DisableCommit);
            Assert.Equal(5000, model.RequestTimeout.TotalMilliseconds);
            Assert.True(((PingResultModel)((ViewResult)controller.Ping()).Model).authenticated);
        }
    }
}
