/*
 * Adds an AvaTax section to the shell's global menu with two links: one to the configuration page
 * and one to the connection test. Both links point under the module resource path built by
 * Paths.ToResource.
 */
using EPiServer.Shell;
using EPiServer.Shell.Navigation;
using System.Collections.Generic;

namespace EPiServer.AvataxConnector
{
    [MenuProvider]
    public class MenuProvider : IMenuProvider
    {
        public IEnumerable<MenuItem> GetMenuItems()
        {
            return new[]
            {
             new SectionMenuItem("AvaTax", "/global/avatax"),
             new UrlMenuItem("Configuration", "/global/avatax/configuration", $"{Paths.ToResource("AvaTax", "AvataxConfiguration")}"),
             new UrlMenuItem("Test Connection", "/global/avatax/ping", $"{Paths.ToResource("AvaTax", "AvataxConfiguration")}/ping")
            };
        }
    }
}
