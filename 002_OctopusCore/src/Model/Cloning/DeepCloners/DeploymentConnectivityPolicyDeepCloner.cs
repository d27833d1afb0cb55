/*
 * The default deep cloner for DeploymentConnectivityPolicy. It copies the skip behaviour, the
 * target roles and the two target flags into a new policy.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Cloning.DeepCloners
{
    [DefaultDeepCloner]
    public class DeploymentConnectivityPolicyDeepCloner : IDeepCloner<DeploymentConnectivityPolicy>
    {
        public static DeploymentConnectivityPolicy DeepClone(DeploymentConnectivityPolicy input)
        {
            // TargetRoles gets a new collection built from the input's roles, so the clone does
            // not share that collection instance. The other members are assigned directly.
            return new DeploymentConnectivityPolicy
            {
                SkipMachineBehavior = input.SkipMachineBehavior,
                TargetRoles = new ReferenceCollection(input.TargetRoles),
                AllowDeploymentsToNoTargets = input.AllowDeploymentsToNoTargets,
                ExcludeUnhealthyTargets = input.ExcludeUnhealthyTargets
            };
        }
    }
}
