/*
 * Standard account authentication for Azure, which adds a cluster name and resource group and
 * reports its type as KubernetesAzure.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Machines.Endpoints
{
    public class KubernetesAzureAuthentication : KubernetesStandardAccountAuthentication
    {
        public string ClusterName { get; set; }

        public string ClusterResourceGroup { get; set; }

        public override string AuthenticationType => MultipleAccountType.KubernetesAzure.ToString();
    }
}
