/*
 * Kubernetes authentication by account id, and the base of the AWS and Azure variants.
 */
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources.Endpoints
{
    public class KubernetesStandardAccountAuthenticationResource : IEndpointWithMultipleAuthenticationResource
    {
        [Trim]
        [Writeable]
        public string AccountId { get; set; }
        
        /// <summary>
        /// Virtual so the AWS and Azure subclasses can report their own type names.
        /// </summary>
        public virtual string AuthenticationType => MultipleAccountType.KubernetesStandard.ToString();
    }
}
