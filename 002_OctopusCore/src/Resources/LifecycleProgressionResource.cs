/*
 * Message-contract resource describing progress through a lifecycle: its phases, the environments
 * that can be deployed to next, and a minimum count for those next deployments.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class LifecycleProgressionResource : Resource
    {
        /// <summary>
        /// Fills both collections with empty instances so a new resource carries empty lists rather
        /// than nulls.
        /// </summary>
        public LifecycleProgressionResource()
        {
            Phases = new List<PhaseProgressionResource>();
            NextDeployments = new ReferenceCollection<DeploymentEnvironmentId>();
        }

        public List<PhaseProgressionResource> Phases { get; set; }

        public ReferenceCollection<DeploymentEnvironmentId> NextDeployments { get; set; }

        public int NextDeploymentsMinimumRequired { get; set; }
    }
}
