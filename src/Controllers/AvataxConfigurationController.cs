/*
 * Admin page that shows, saves and tests the AvaTax connector settings held by AvataxManager.
 * Index loads the stored configuration, or a fresh one if none exists, for display. Update
 * overwrites that configuration from posted form fields, stores it, and then redirects back to
 * Index. Ping shows the result of a service test call. Both Index and Update give OriginAddress a
 * value when it is null, so the view and the address assignments can use it without a null check.
 */
using EPiServer.AvataxConnector.Models;
using EPiServer.ServiceLocation;
using System;
using System.Web.Mvc;

namespace EPiServer.AvataxConnector.Controllers
{
    /// <summary>
    /// Only users in the CommerceAdmins role can reach any action here.
    /// </summary>
    [Authorize(Roles = "CommerceAdmins")]
    public class AvataxConfigurationController : Controller
    {
        public static class Routes
        {
            public static readonly string Index = "Avatax-Index";
            public static readonly string Update = "Avatax-Update";
            public static readonly string Ping = "Avatax-Ping";
        }

        private readonly AvataxManager _avatax;

        /// <summary>
        /// This constructor gets the manager from the service locator; the other one lets a caller
        /// pass in its own instance.
        /// </summary>
        public AvataxConfigurationController() : this(ServiceLocator.Current.GetInstance<AvataxManager>())
        {
        }

        public AvataxConfigurationController(AvataxManager avatax)
        {
            _avatax = avatax;
        }

        protected override bool DisableAsyncSupport => false;

        [HttpGet]
        public ActionResult Index()
        {
            var model = _avatax.GetConfiguration() ?? new AvataxConfiguration();

            if (model.OriginAddress == null)
                model.OriginAddress = new Avalara.AvaTax.RestClient.AddressLocationInfo();

            return View(model);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Update()
        {
            // Starts from the stored configuration, so any property that the form does not set
            // keeps its saved value; RequestTimeout, for example, stays the same when its field
            // fails to parse.
            var config = _avatax.GetConfiguration() ?? new AvataxConfiguration();
            if (config.OriginAddress == null)
                config.OriginAddress = new Avalara.AvaTax.RestClient.AddressLocationInfo();

            // Text fields go through FormString, so a blank or whitespace-only input saves null
            // rather than an empty string.
            config.AccountNumber = FormString("accountNumber");
            config.LicenseKey = FormString("licenseKey");
            config.CompanyCode = FormString("companyCode");
            config.ServiceUrl = FormString("serviceUrl");
            // An unchecked checkbox is left out of the post, so FormBoolean reads a missing field
            // as false.
            config.IsProduction = FormBoolean("isProduction");
            config.EnableLogging = FormBoolean("enableLogging");

            config.OriginAddress.line1 = FormString("addressLine1");
            config.OriginAddress.line2 = FormString("addressLine2");
            config.OriginAddress.line3 = FormString("addressLine3");
            config.OriginAddress.city = FormString("addressCity");
            config.OriginAddress.region = FormString("addressRegion");
            config.OriginAddress.postalCode = FormString("addressPostal");

            config.DisableCommit = FormBoolean("disableCommit");
            config.DisableCalculation = FormBoolean("disableCalculation");
            config.CustomerField_CustomerCode = FormString("customerCode");
            config.CustomerField_ExemptionNumber = FormString("customerExemptionNumber");
            config.CustomerField_EntityUseCode = FormString("customerEntityUseCode");
            config.BusinessIdentificationNumber = FormString("businessIdentificationNumber");
            config.CatalogItemField_ItemCode = FormString("itemCode");
            config.DefaultItemTaxCode = FormString("defaultItemTaxCode");
            config.CatalogItemField_TaxCode = FormString("itemTaxCode");
            config.ShipmentTaxCode = FormString("shipmentTaxCode");

            // The timeout is entered in milliseconds, so "2500" becomes 2.5 seconds; empty or
            // non-numeric input leaves the current value.
            double timeout;
            if (double.TryParse(Request.Form["requestTimeout"] ?? string.Empty, out timeout))
                config.RequestTimeout = TimeSpan.FromMilliseconds(timeout);

            _avatax.SetConfiguration(config);

            // Redirecting after the post means refreshing the page does not submit the form again.
            return RedirectToAction("Index");
        }

        [HttpGet]
        public ActionResult Ping()
        {
            // Blocks on the task's Result instead of awaiting it.
            var result = _avatax.PingAvataxService().Result;

            return View(result);
        }

        private string FormString(string name)
        {
            string value = Request.Form[name];
            if (string.IsNullOrWhiteSpace(value))
                value = null;
            else
                value = value.Trim();

            return value;
        }

        /// <summary>
        /// Any non-empty value counts as true, even the text "false"; only a missing or empty field
        /// gives false.
        /// </summary>
        private bool FormBoolean(string name)
        {
            string value = Request.Form[name];
            return !String.IsNullOrEmpty(value);
        }
    }
}
