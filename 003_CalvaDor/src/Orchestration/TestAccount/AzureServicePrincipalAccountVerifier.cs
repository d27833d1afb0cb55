/*
 * Checks a service principal account by building a resource management client from it and listing
 * resource groups, blocking until done. Any failure propagates as an exception, and the listed
 * groups are discarded.
 */
using Microsoft.Azure.Management.ResourceManager;
using Octopus.Core.Model.Environments.Accounts;
using CalvaDor.Orchestration.Targets.Azure;

namespace CalvaDor.Orchestration.TestAccount
{
    public class AzureServicePrincipalAccountVerifier : BaseAccountVerifier<AzureServicePrincipalAccount>
    {
        public override void Verify(AzureServicePrincipalAccount account)
        {
            using (var resourceClient = account.CreateResourceManagementClient())
            {
                resourceClient.ResourceGroups.ListWithHttpMessagesAsync().GetAwaiter().GetResult();
            }
        }
    }
}
