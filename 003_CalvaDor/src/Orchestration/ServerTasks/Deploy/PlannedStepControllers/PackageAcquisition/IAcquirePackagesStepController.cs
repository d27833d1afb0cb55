/*
 * Step controller for package acquisition, split into two phases. The first phase computes the
 * acquisition task plans for a step, using a leases override. The second phase acquires packages
 * for those plans.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public interface IAcquirePackagesStepController : IPlannedStepController
{
    Task<List<Planned<AcquisitionTaskPlan>>> GetAcquisitionTaskPlans(
        ExecutionPlan plan,
        PlannedStep step,
        IWorkerLeases workerLeasesOverride,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes a list of the same type that GetAcquisitionTaskPlans returns, so the first phase's
    /// output can be passed straight in. The planner is needed here but not in the first phase.
    /// </summary>
    Task AcquirePackages(
        List<Planned<AcquisitionTaskPlan>> acquisitionTaskPlans,
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        PlannedStep step,
        CancellationToken cancellationToken);
}
