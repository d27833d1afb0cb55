/*
 * Finds upgradeable deployment targets and workers asynchronously, each through its own filter
 * type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;

namespace Octopus.Core.Features.Machines;

public interface IUpgradeableMachineRepository
{
    Task<List<DeploymentTarget>> GetUpgradeableDeploymentTargets(UpgradeableDeploymentTargetsFilter filter, CancellationToken cancellationToken);
    Task<List<Worker>> GetUpgradeableWorkers(UpgradeableWorkersFilter filter, CancellationToken cancellationToken);
}
