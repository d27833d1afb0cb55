/*
 * Standard account Kubernetes authentication that also carries an Azure cluster name and resource
 * group, both trimmed.
 */
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources.Endpoints
{
    public class KubernetesAzureAuthenticationResource : KubernetesStandardAccountAuthenticationResource
    {
        [Trim]
        [Writeable]
        public string ClusterName { get; set; }
        
        [Trim]
        [Writeable]
        public string ClusterResourceGroup { get; set; }
        
        /// <summary>
        /// Replaces the base KubernetesStandard name with KubernetesAzure.
        /// </summary>
        public override string AuthenticationType => MultipleAccountType.KubernetesAzure.ToString();
    }
}
