/*
 * Wraps package acquisition in two executors: transient-error detection on the outside and
 * guidance inside it. Each layer hands its own cancellation token to the next, so the acquisition
 * work sees the innermost token. RunFrozen delegates to AcquisitionTaskRunnerFrozen using a task
 * and map the caller supplies. Run builds its own runner and chooses the acquired-artifact map
 * from the plan state. Both label the guidance operation with the work item's dependency identity
 * and pass the planner's exclude callback for the machine involved.
 */
using System;
using Octopus.Configuration;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public class AcquisitionTaskRunnerWithTransientErrorDetectionAndGuidance : IAcquisitionTaskRunner
{
    private IAcquisitionTaskFactory acquisitionTaskFactory;
    private readonly ITransientErrorDetectionExecutor transientErrorDetectionExecutor;
    private readonly IGuidance guidance;
    private readonly ITaskLogFactory taskLogFactory;
    private readonly ILogger logger;

    public AcquisitionTaskRunnerWithTransientErrorDetectionAndGuidance(ITransientErrorDetectionExecutor transientErrorDetectionExecutor, IGuidance guidance,
        ITaskLogFactory taskLogFactory, ILogger logger, IAcquisitionTaskFactory acquisitionTaskFactory)
    {
        this.acquisitionTaskFactory = acquisitionTaskFactory;
        this.transientErrorDetectionExecutor = transientErrorDetectionExecutor;
        this.guidance = guidance;
        this.taskLogFactory = taskLogFactory;
        this.logger = logger;
    }
    
    public async Task RunFrozen(IAcquisitionTask acquisitionTask,
        AcquiredArtifactMap acquiredArtifactMap,
        PlannedStep step,
        Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
        BaseExecutionPlanner planner,
        ExecutionPlan plan,
        IMachineService machineService,
        CancellationToken uowCancellationToken)
    {
        // One runner is created per RunFrozen call. The lambdas below capture it, so every
        // invocation of the guidance delegate within this call reuses it.
        var runner = new AcquisitionTaskRunnerFrozen(taskLogFactory, logger);

        await transientErrorDetectionExecutor.Execute(async transientErrorCancellationToken =>
        {
            // For a task that is not an AcquireMachinePackageTask, the machine is null, and the
            // exclude callback receives a null name and id.
            var machine = (acquisitionTask as AcquireMachinePackageTask)?.Machine;
            // Guidance runs under the transient executor's token and passes its own token to the
            // runner. Cancelling either outer token is expected to reach the acquisition through
            // this chain.
            await guidance.Execute(
                async guidanceCancellation => await runner.Run(acquisitionTask, acquiredArtifactMap, step, plannedAcquisitionTaskPlan, planner, plan, machineService, guidanceCancellation),
                $"Acquire package {plannedAcquisitionTaskPlan.WorkItem.DependencyIdentity}",
                false,
                plannedAcquisitionTaskPlan.TaskLog,
                planner.GetGuidanceExcludeCallback(machine?.Name, machine?.Id, plannedAcquisitionTaskPlan.TaskLog),
                transientErrorCancellationToken);
        }, plan, plannedAcquisitionTaskPlan.TaskLog, uowCancellationToken);
    }

    public async Task Run(PlannedStep step, 
        Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan, 
        BaseExecutionPlanner planner, 
        ExecutionPlan plan,
        IMachineService machineService,
        IDeploymentPackageDownloader packageDownloader,
        IGitResourcePackageCreator gitResourcePackageCreator,
        CancellationToken uowCancellationToken)
    {
        await transientErrorDetectionExecutor.Execute(async transientErrorCancellationToken =>
        {
            // Unlike RunFrozen, the machine here comes from the work item's destination machine.
            // Any work item that is not a MachinePackageAcquisitionTaskPlan yields null.
            var machine = (plannedAcquisitionTaskPlan.WorkItem as MachinePackageAcquisitionTaskPlan)?.RequiredOnMachine.DestinationMachine;
            await guidance.Execute(
                async guidanceCancellation =>
                {
                    // A new AcquisitionTaskRunner is built each time the guidance delegate runs.
                    // Nothing from an earlier attempt carries over through it.
                    var acquisitionTaskRunner = new AcquisitionTaskRunner(taskLogFactory, acquisitionTaskFactory, machineService, packageDownloader, gitResourcePackageCreator, logger);
                    // The runner returns its data and any failure as a tuple instead of throwing.
                    // That lets data gathered before a failure still be applied to the map below.
                    var (acquisitionTaskData, exception) = await acquisitionTaskRunner.Run(step.LogContext.CorrelationId, plannedAcquisitionTaskPlan,
                        plan.ModellingExecutionId,
                        guidanceCancellation);
                    // A PackageIdentity dependency selects the acquired-packages map, and any
                    // other identity selects the Git-resources map. The cast gives both branches
                    // of the conditional the common AcquiredArtifactMap type.
                    var acquiredArtifactMap = plannedAcquisitionTaskPlan.WorkItem.DependencyIdentity is PackageIdentity ? (AcquiredArtifactMap)plan.State.AcquiredPackages : plan.State.AcquiredGitResources;
                    acquiredArtifactMap.ApplyAcquisitionTaskData(acquisitionTaskData, logger);
                    // The failure is thrown only after the data has been applied, so partial
                    // results are recorded before guidance and transient detection see the error.
                    if (exception != null)
                        throw exception;
                    
                },  $"Acquire package {plannedAcquisitionTaskPlan.WorkItem.DependencyIdentity}", false, plannedAcquisitionTaskPlan.TaskLog, planner.GetGuidanceExcludeCallback(machine?.Name, machine?.Id, plannedAcquisitionTaskPlan.TaskLog), transientErrorCancellationToken);
        }, plan, plannedAcquisitionTaskPlan.TaskLog, uowCancellationToken);
    }
}
