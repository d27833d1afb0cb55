/*
 * Standard account Kubernetes authentication that also carries an AWS cluster name.
 */
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources.Endpoints
{
    public class KubernetesAwsAuthenticationResource : KubernetesStandardAccountAuthenticationResource
    {
        [Trim]
        [Writeable]
        public string ClusterName { get; set; }
        
        
        /// <summary>
        /// Replaces the base KubernetesStandard name with KubernetesAws.
        /// </summary>
        public override string AuthenticationType => MultipleAccountType.KubernetesAws.ToString();
    }
}
