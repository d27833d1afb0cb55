/*
 * Authentication that holds a client certificate reference and no account, and reports its type as
 * KubernetesCertificate.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Machines.Endpoints
{
    public class KubernetesCertificateAuthentication : IEndpointWithMultipleAuthentication
    {
        public string ClientCertificate { get; set; }
        public string AuthenticationType => MultipleAccountType.KubernetesCertificate.ToString();
    }
}
