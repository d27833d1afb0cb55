/*
 * Finds deployment targets by loading all of them from the read model and keeping those the
 * criteria match, using the supplied tag tester factory for tag checks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientExecutionsDeploymentTargetFinder(
    IDeploymentTargetsReadModel deploymentTargetsReadModel,
    BaseTagTesterFactory tagTesterFactory) : IExecutionsDeploymentTargetFinder
{
    public async Task<List<ExecutionsDeploymentTarget>> FindAll(DeploymentTargetCriteria criteria, CancellationToken cancellationToken)
    {
        var deploymentTargetList = await deploymentTargetsReadModel.GetAll(cancellationToken);
        // The result is ordered by name, and targets with equal names keep the read model's order
        // because OrderBy is a stable sort.
        return deploymentTargetList.Where(dt => criteria.IsMatch(dt, tagTesterFactory)).OrderBy(m => m.Name).ToList();
    }
}
