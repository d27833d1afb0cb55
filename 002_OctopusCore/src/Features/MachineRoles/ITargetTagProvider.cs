using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.MachineRoles
{
    /// <summary>
    /// Target tags for the given environments.
    /// </summary>
    [UsedImplicitly]
    public interface ITargetTagProvider
    {
        /// <summary>
        /// Gets all the available target tags for the environments passed in.
        /// </summary>
        Task<List<string>> GetAllTargetTagsForEnvironments(List<DeploymentEnvironmentId> visibleEnvironmentIds, bool asUserWithAllPermissions, CancellationToken cancellationToken);
    }
}
