/*
 * Describes one Azure web app target by its account, app name and web space. CheckHealth proves
 * the site can be fetched through the classic Azure service-management web sites API; it returns
 * quietly on success and throws otherwise, so callers treat a normal return as healthy.
 */
using Microsoft.WindowsAzure.Management.WebSites;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Worker.Common;
using Octopus.Worker.Precondition;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Azure
{
    public class AzureWebApp : IAzureService
    {
        private readonly ILog log = Log.Octopus();

        public AzureWebApp(AzureAccount azureAccount, string webAppName, string webSpaceName)
        {
            Account = azureAccount;
            WebAppName = webAppName;
            WebSpaceName = webSpaceName;
        }

        /// <summary>
        /// Account can be set publicly, unlike the two names; CheckHealth uses whichever account is
        /// set when it runs.
        /// </summary>
        public AzureAccount Account { get; set; }
        public string WebAppName { get; private set; }
        public string WebSpaceName { get; private set; }

        public void CheckHealth()
        {
            log.Verbose($"Checking connectivity to Azure web-app '{WebAppName}' in web-space '{WebSpaceName}'");
            // The management client is disposed when the check ends, whether it passes or throws.
            using (var client = Account.CreateWebSiteManagementClient())
            {
                log.Verbose($"Azure client API version: {client.ApiVersion}");
                // Only the Name property is requested, as the call only needs to show that the
                // site can be fetched.
                var response = client.WebSites.Get(WebSpaceName, WebAppName, new Microsoft.WindowsAzure.Management.WebSites.Models.WebSiteGetParameters
                {
                    PropertiesToInclude = new System.Collections.Generic.List<string>{"Name"}
                });

                log.Verbose($"Response status-code: {response.StatusCode}");
                // A non-200 status or a missing site both count as failure and turn into an
                // exception.
                if (response.StatusCode != System.Net.HttpStatusCode.OK || response.WebSite == null)
                {
                    throw new System.Exception("Could not connect to Azure website");
                }
            }
        }
    }
}
