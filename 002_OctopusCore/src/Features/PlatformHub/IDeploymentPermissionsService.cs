/*
 * Declares a lookup that takes several environment ids at once and returns a list of permission
 * records.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.PlatformHub;

public interface IDeploymentPermissionsService
{
    Task<List<DeploymentPermissionsRecord>> DetermineWhoCanDeployToEnvironments(string[] environmentIds, CancellationToken cancellationToken);
}
