/*
 * Posts form values to the configuration controller without a web server. Thin wrappers around a
 * real HttpContext supply the test's form, a POST method and a user in CommerceAdmins. One test
 * calls the actions directly to save and read back settings. The other goes through
 * ControllerActionInvoker, so the action's filters run and a post without an anti-forgery token is
 * refused.
 */
using System.Collections.Specialized;
using System.IO;
using System.Security.Principal;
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
        /// <summary>
        /// Overriding Form and HttpMethod lets the controller read the test's values as if they had
        /// been posted.
        /// </summary>
        private class Request : HttpRequestWrapper
        {
            private readonly NameValueCollection _form;
            public Request(HttpRequest request, NameValueCollection form) : base(request) => _form = form;
            public override NameValueCollection Form => _form;
            public override string HttpMethod => "POST";
        }

        private class Context : HttpContextWrapper
        {
            private readonly HttpRequestBase _request;
            public Context(HttpContext context, NameValueCollection form) : base(context)
            {
                _request = new Request(context.Request, form);
                // The principal is set on the underlying context, so both the wrapper and
                // HttpContext.Current, when set to it, carry the admin role.
                context.User = new GenericPrincipal(new GenericIdentity("admin"), new[] { "CommerceAdmins" });
            }
            public override HttpRequestBase Request => _request;
        }

        /// <summary>
        /// Response output goes to TextWriter.Null, so anything written is discarded.
        /// </summary>
        private static HttpContext Http() => new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));

        [Fact]
        public void Update_SavesPostedFields_IndexShowsThem_PingAuthenticates()
        {
            // The padded account number checks trimming, and requestTimeout is read as
            // milliseconds.
            var form = new NameValueCollection { { "accountNumber", " 1100012345 " }, { "licenseKey", "A11A8242A972E442" }, { "companyCode", "DEFAULT" }, { "addressCity", "Tacoma" }, { "disableCommit", "true" }, { "requestTimeout", "5000" } };
            var controller = new AvataxConfigurationController();
            controller.ControllerContext = new ControllerContext(new Context(Http(), form), new RouteData(), controller);
            // Calling the action method directly skips MVC filters, so no anti-forgery token is
            // needed here.
            controller.Update();
            var model = (EPiServer.AvataxConnector.Models.AvataxConfiguration)((ViewResult)controller.Index()).Model;
            Assert.Equal("1100012345", model.AccountNumber);
            Assert.Equal("Tacoma", model.OriginAddress.city);
            Assert.True(model.DisableCommit);
            Assert.Equal(5000, model.RequestTimeout.TotalMilliseconds);
            Assert.True(((PingResultModel)((ViewResult)controller.Ping()).Model).authenticated);
        }

        [Fact]
        public void Update_PostWithoutAntiForgeryToken_IsRefused()
        {
            var controller = new AvataxConfigurationController();
            // The static current context is set so code run by the invoker's filters can reach the
            // request. It is cleared in finally so later tests do not inherit it.
            HttpContext.Current = Http();
            controller.ControllerContext = new ControllerContext(new Context(HttpContext.Current, new NameValueCollection { { "accountNumber", "FORGED" } }), new RouteData(), controller);
            try
            {
                Assert.Throws<HttpAntiForgeryException>(() => new ControllerActionInvoker().InvokeAction(controller.ControllerContext, "Update"));
            }
            finally
            {
                HttpContext.Current = null;
            }
            // The forged value must not have reached the stored configuration.
            Assert.NotEqual("FORGED", Get<AvataxManager>().GetConfiguration()?.AccountNumber);
        }
    }
}
