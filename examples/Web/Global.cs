/*
 * Start example: does the platform's part for the admin pages under Mono's xsp4. It runs the
 * initialization engine (and so InitializeAvaTax), routes the module path to the configuration
 * controller, lists MenuProvider's items on the start page, and signs every request in as a shop
 * admin (a stand-in for the platform's sign-in).
 */
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using EPiServer.AvataxConnector;
using EPiServer.Framework.Initialization;
using EPiServer.Shell;

namespace Web
{
    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            new InitializationEngine(typeof(InitializeAvaTax).Assembly).Initialize();
            var path = Paths.ToResource("AvaTax", "AvataxConfiguration").TrimStart('/');
            // The menu links to ".../ping"; file names are case-sensitive here, so the view name is fixed.
            RouteTable.Routes.MapRoute("AvataxPing", path + "/ping", new { controller = "AvataxConfiguration", action = "Ping" });
            RouteTable.Routes.MapRoute("Avatax", path + "/{action}",
                new { controller = "AvataxConfiguration", action = "Index" });
            RouteTable.Routes.MapRoute("Start", "", new { controller = "Start", action = "Index" });
        }

        protected void Application_AuthenticateRequest()
        {
            Context.User = new GenericPrincipal(new GenericIdentity("admin"), new[] { "CommerceAdmins" });
        }
    }

    public class StartController : Controller
    {
        public ActionResult Index()
        {
            var links = new MenuProvider().GetMenuItems().Select(item => item.Url == null
                ? $"<h2>{item.Text}</h2>"
                : $"<p><a href=\"{item.Url}\">{item.Text}</a></p>");
            return Content("<!DOCTYPE html><html><body>" + string.Concat(links) + "</body></html>", "text/html");
        }
    }
}
