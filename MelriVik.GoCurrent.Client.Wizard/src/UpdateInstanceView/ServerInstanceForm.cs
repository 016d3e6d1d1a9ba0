/*
 * Builds the add-server form with one required URL field. Its check rejects anything that is not
 * an absolute http or https address, and any address that matches a known server.
 */
using System;
using System.Linq;
using MelriVik.GoCurrent.Client.Common.Servers;
using MelriVik.Modules.Forms;
using MelriVik.Modules.Forms.Wpf.Widgets;

namespace MelriVik.GoCurrent.Client.Wizard.UpdateInstanceView
{
    /// <summary>
    /// The address of a server to add: an absolute http or https URL not already in the list.
    /// </summary>
    public class ServerInstanceForm : Form
    {
        public Field<TextWidget, string> Url { get; set; }

        public ServerInstanceForm(ServersCache serversCache)
        {
            Url = AddField(new Field<TextWidget, string>("Url", "Server URL") { HelpText = "For example https://server:port", Required = true });
            Url.RegisterValidationFunc(value =>
            {
                if (!Uri.TryCreate(value as string, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    return "Please enter a valid http or https URL.";
                }

                // Both sides drop trailing slashes and are compared ignoring case; Uri adds a
                // slash after the authority, so an address typed without one still matches a
                // stored copy that ends in one.
                if (serversCache.ServersDataService.ServerInstancesData.Any(s => string.Equals(s.Url?.TrimEnd('/'), uri.ToString().TrimEnd('/'), StringComparison.OrdinalIgnoreCase)))
                {
                    return "This server is already in the list.";
                }

                return null;
            });
        }
    }
}
