/*
 * Authentication through a stored account, identified by AccountId; AuthenticationType is virtual
 * so that the AWS and Azure subclasses report their own types.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Machines.Endpoints
{
    public class KubernetesStandardAccountAuthentication : IEndpointWithMultipleAuthentication
    {
        public string AccountId { get; set; }
        public virtual string AuthenticationType => MultipleAccountType.KubernetesStandard.ToString();
    }
}
