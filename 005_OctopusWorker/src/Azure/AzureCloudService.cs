/*
 * Represents one Azure cloud service reached through an AzureAccount, and checks that it can be
 * reached by asking the compute management API for the hosted service by name. CheckHealth throws
 * when the reply is not HTTP 200, so a normal return means success.
 */
using System;
using System.Net;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Compute;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;

namespace Octopus.Worker.Azure
{
    public class AzureCloudService : IAzureService
    {
        private readonly ILog log = Shared.Diagnostics.Log.Octopus();

        public AzureCloudService(AzureAccount account, string serviceName)
        {
            Account = account;
            ServiceName = serviceName;
        }

        public AzureAccount Account { get; set; }

        public string ServiceName { get; set; }

        public void CheckHealth()
        {
            log.Verbose(string.Format("Checking connectivity to Azure cloud-service '{0}'", ServiceName));
            // The client is disposed when the check ends, whether it passes or throws.
            using (var management = Account.CreateComputeManagementClient())
            {
                log.Verbose(string.Format("Azure client API version: {0}", management.ApiVersion));
                var result = management.HostedServices.Get(ServiceName);

                log.Verbose(string.Format("Response status-code: {0}", result.StatusCode));
                if (result.StatusCode != HttpStatusCode.OK)
                    throw new Exception("Could not connect to Azure cloud-service");
            }
        }
    }
}
