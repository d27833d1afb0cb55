/*
 * Releases all workers held through the worker leaser factory, writing its messages to the step's
 * task log. The plan and planner are not consulted.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public class ReleaseWorkersStepController : IPlannedStepController
{
    private readonly ITaskLogFactory taskLogFactory;
    private readonly IWorkerLeaserFactory workerLeaserFactory;

    public ReleaseWorkersStepController(
        ITaskLogFactory taskLogFactory,
        IWorkerLeaserFactory workerLeaserFactory)
    {
        this.taskLogFactory = taskLogFactory;
        this.workerLeaserFactory = workerLeaserFactory;
    }

    public async Task Execute(
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        ITaskLog rootTaskLog,
        PlannedStep step,
        CancellationToken cancellationToken)
    {
        var taskLog = taskLogFactory.GetTaskLog(step);

        // What is released comes entirely from ReleaseAllWorkers, not from anything in this step's
        // plan. The token is passed through so the release can be cancelled.
        await workerLeaserFactory.ReleaseAllWorkers(taskLog, cancellationToken);
    }
}
