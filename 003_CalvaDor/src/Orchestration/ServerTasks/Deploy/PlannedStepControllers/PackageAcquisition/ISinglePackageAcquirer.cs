/*
 * Acquires a single planned acquisition task for a step, in two variants. Both share the plan,
 * planner, downloader, machine service, git resource creator and a cancellation token named for
 * the parallel loop. Only Acquire also takes a ModellingExecutionId.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public interface ISinglePackageAcquirer
{
    /// <summary>
    /// callerName is a free string supplied by the caller. The signature puts no limit on its
    /// value.
    /// </summary>
    Task AcquireFrozen(
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
        PlannedStep step,
        string callerName,
        IDeploymentPackageDownloader packageDownloader,
        IMachineService machineService,
        IGitResourcePackageCreator gitResourcePackageCreator,
        CancellationToken octoParallelCancellationToken);
    
    Task Acquire(
        ExecutionPlan plan,
        ModellingExecutionId modellingExecutionId,
        BaseExecutionPlanner planner,
        Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
        PlannedStep step,
        string callerName,
        IDeploymentPackageDownloader packageDownloader,
        IMachineService machineService,
        IGitResourcePackageCreator gitResourcePackageCreator,
        CancellationToken octoParallelCancellationToken);
}
