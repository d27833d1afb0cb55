/*
 * Maps role names for a deployment target onto target tags, asynchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TargetTags;

namespace Octopus.Core.Features.Machines.DeploymentTargets;

public interface ITargetTagMapper
{
    Task<TargetTag[]> MapRolesToTargetTags(DeploymentTarget target, IEnumerable<string> roles, CancellationToken cancellationToken);
}
