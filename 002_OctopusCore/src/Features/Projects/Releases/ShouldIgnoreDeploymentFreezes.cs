/*
 * Holds an initially empty, mutable list of deployment freeze IDs to ignore, exposed through
 * IShouldIgnoreDeploymentFreezes.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using Octopus.Core.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Projects.Releases
{
    public class ShouldIgnoreDeploymentFreezes : IShouldIgnoreDeploymentFreezes
    {
        public ICollection<DeploymentFreezeId> Ignore { get; } = new List<DeploymentFreezeId>();
    }
}
