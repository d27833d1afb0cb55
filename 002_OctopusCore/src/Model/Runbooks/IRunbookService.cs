/*
 * Lists the environments a runbook may use, either from its identifier or from a loaded runbook;
 * the latter can be worked out as a user holding all permissions.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Model.Runbooks;

public interface IRunbookService
{
    Task<IReadOnlyCollection<DeploymentEnvironmentBase>> GetAllEnvironmentsForRunbook(RunbookIdentifier runbookId, CancellationToken cancellationToken);
    Task<IReadOnlyCollection<DeploymentEnvironmentBase>> GetAllowedDeploymentEnvironments(Runbook runbook, CancellationToken cancellationToken, bool asUserWithAllPermissions = false);
}
