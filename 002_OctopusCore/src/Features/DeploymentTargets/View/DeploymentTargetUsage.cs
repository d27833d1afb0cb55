/*
 * Holds a deployment target's id and name as a persistable, named usage result.
 */
using Octopus.Core.Resources;
using Octopus.Data.Model;

namespace Octopus.Core.Features.DeploymentTargets.View;

internal class DeploymentTargetUsage : IUsageResult<string>, IId<string>, ICanBePersisted, INamed
{
    public string Id { get; set; }
    public string Name { get; set; }
}
