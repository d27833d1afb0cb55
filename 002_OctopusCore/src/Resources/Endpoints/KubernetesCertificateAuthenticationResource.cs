/*
 * Kubernetes authentication by a trimmed client certificate, whose authentication type string is
 * KubernetesCertificate.
 */
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources.Endpoints
{
    public class KubernetesCertificateAuthenticationResource : IEndpointWithMultipleAuthenticationResource
    {
        [Trim]
        [Writeable]
        public string ClientCertificate { get; set; }
        
        public string AuthenticationType => MultipleAccountType.KubernetesCertificate.ToString();
    }
}
