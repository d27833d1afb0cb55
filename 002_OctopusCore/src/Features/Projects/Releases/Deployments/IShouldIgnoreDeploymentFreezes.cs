using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Features.Projects.Releases.Deployments;

/// <summary>
/// Marker interface for DTOs that represent inputs to queue deployments that allow bypassing deployment freezes.
/// </summary>
public interface IShouldIgnoreDeploymentFreezes
{
    /// <summary>
    /// Ids of the deployment freezes this request may bypass.
    /// </summary>
    ICollection<DeploymentFreezeId> Ignore { get; }
}
