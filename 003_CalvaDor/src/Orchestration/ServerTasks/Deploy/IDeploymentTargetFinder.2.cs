using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IDeploymentTargetFinder
{
    Task<List<DeploymentTarget>> FindAll(DeploymentTargetCriteria criteria, CancellationToken cancellationToken);
}
