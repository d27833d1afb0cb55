/*
 * Standard account authentication for AWS, which adds a ClusterName and reports its type as
 * KubernetesAws.
 */
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Machines.Endpoints
{
    public class KubernetesAwsAuthentication : KubernetesStandardAccountAuthentication
    {
        public string ClusterName { get; set; }

        public override string AuthenticationType => MultipleAccountType.KubernetesAws.ToString();
    }
}
