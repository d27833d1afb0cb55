using System.Linq;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Machines.DeploymentTargets;

internal partial class GetTasksForDeploymentTargetRequestHandler
{
    /// <summary>
    /// Goes from the machine to its runbook runs through RunbookRunRelatedMachine rows, then to the
    /// server tasks through RunbookRun.TaskId, as one query like the deployment one.
    /// </summary>
    IQueryable<ServerTask> GetRunbookRunTasksQuery(DeploymentTarget deploymentTarget, IOctopusQueryExecutor queryExecutor)
    {
        var runbookRunsForMachineQuery = queryExecutor
            .Query<RunbookRunRelatedMachine>()
            .Where(rrm => rrm.MachineId == deploymentTarget.Id);

        var runbookRunsForMachineQry = runbookRunDocumentStore.Query()
            .Join(runbookRunsForMachineQuery,
                runbookRun => runbookRun.Id,
                rrm => rrm.RunbookRunId.Value,
                (runbookRun, _) => runbookRun);

        return serverTaskStore.Query()
            .Join(runbookRunsForMachineQry,
                st => st.Id,
                runbookRun => runbookRun.TaskId,
                (st, _) => st);
    }
}
