/*
 * Runs a deployment's "Release Package Locks" step as a resumable, message-driven execution.
 * StartStep builds a helper from the props and asks it for per-machine plans. Plans that carry a
 * work item become machine executions, and each of those becomes one parallel execution in a fresh
 * ExecutionsOctoParallel, started with the planner's parallelism for this step. Later service-bus
 * messages reach HandleStep, which forwards them to that same parallel run until it stops
 * executing. A timed-out process event instead fails the step when a feature toggle is on. State
 * that must survive between calls is held in properties with private setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics.OpenTelemetry;
using NServiceBus;


namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

public class ReleasePackageLocksStepExecution : StepExecutionBase
{
    /// <summary>
    /// Backing field for OctoParallelForReleasePackageLocksExecutions, passed by ref so the lazy
    /// loader can fill it.
    /// </summary>
    List<OctoParallelForReleasePackageLocksExecution> octoParallelForReleasePackageLocksExecutions;

    /// <summary>
    /// Factory for a new step execution; it generates a fresh StepExecutionId rather than taking
    /// one.
    /// </summary>
    public static ReleasePackageLocksStepExecution Create(PlannedStep plannedStep,
        CorrelationId logCorrelationId,
        TraceParent? traceParent,
        System.Diagnostics.ActivitySpanId? spanId,
        ILazyLoader? lazyLoader = null)
        => new(new StepExecutionId(),
            plannedStep,
            logCorrelationId,
            traceParent,
            spanId,
            lazyLoader);

    /// <summary>
    /// One entry per machine plan that has a work item, rebuilt on each start and handed to every
    /// ReleasePackageLocksProps.
    /// </summary>
    public List<ReleasePackageLockMachineExecution> ReleasePackageLockMachineExecutions { get; private set; } = [];

    /// <summary>
    /// A null spanId becomes the default ActivitySpanId through GetValueOrDefault before it reaches
    /// the base class.
    /// </summary>
    public ReleasePackageLocksStepExecution(
        StepExecutionId id,
        PlannedStep plannedStep,
        CorrelationId logCorrelationId,
        TraceParent? traceParent,
        System.Diagnostics.ActivitySpanId? spanId,
        ILazyLoader? lazyLoader = null) : base(id,
        plannedStep,
        logCorrelationId,
        traceParent,
        spanId.GetValueOrDefault())
    {
        LazyLoader = lazyLoader;
    }

    public ILazyLoader? LazyLoader { get; }

    public bool ReleasePackageLocksHasSucceeded { get; private set; }

    public byte[]? DataVersion { get; private set; }

    /// <summary>
    /// Stays null until StartPackageLockReleasing assigns it; HandleStep's property pattern also
    /// fails on null, so messages arriving before a start are answered with Executing.
    /// </summary>
    public ExecutionsOctoParallel ExecutionsOctoParallelForReleasePackageLocks { get; private set; } = null!;

    public List<OctoParallelForReleasePackageLocksExecution> OctoParallelForReleasePackageLocksExecutions
    {
        // If loading yields null, an empty list is stored and returned, so callers never receive
        // null.
        get => LazyLoader.Load(this, ref octoParallelForReleasePackageLocksExecutions)
               ?? (octoParallelForReleasePackageLocksExecutions = []);
        private set => octoParallelForReleasePackageLocksExecutions = value;
    }

    public override string StepType => "Release Package Locks";

    /// <summary>
    /// Entry point for the step; it only forwards to Start with the server task id taken from the
    /// props.
    /// </summary>
    public override async Task<ExecutionOutcome> StartStep(StepExecutionProps stepExecutionProps,
        IExecutionCancellation executionCancellation)
    {
        var outcome = await Start(stepExecutionProps,
            stepExecutionProps.ServerTaskId,
            executionCancellation);
        return outcome;
    }

    public async Task<ExecutionOutcome> Start(StepExecutionProps stepExecutionProps,
        ServerTaskId serverTaskId,
        IExecutionCancellation executionCancellation)
    {
        var taskLogFactory = stepExecutionProps.TaskLogFactory;
        // The helper is created per start with the task log factory and is used here only to
        // obtain the machine plans.
        var controller = stepExecutionProps.ReleasePackageLocksHelperFactory.Create(taskLogFactory);
        var deploymentPlan = stepExecutionProps.DeploymentPlan;

        return await StartPackageLockReleasing(taskLogFactory,
            controller,
            deploymentPlan,
            stepExecutionProps,
            executionCancellation);
    }

    async Task<ExecutionOutcome> StartPackageLockReleasing(
        ITaskLogFactory taskLogFactory,
        IReleasePackageLocksHelper controller,
        ExecutionPlan deploymentPlan,
        StepExecutionProps stepExecutionProps,
        IExecutionCancellation executionCancellation)
    {
        var taskLog = taskLogFactory.GetTaskLog(PlannedStep);

        var machinePlans = await controller.GetMachinePlans(deploymentPlan, taskLog, executionCancellation.OperationCancellationToken);

        // A new parallel run is created on every start, so no slot state from an earlier run is
        // carried over.
        ExecutionsOctoParallelForReleasePackageLocks = new ExecutionsOctoParallel();

        // Plans whose WorkItem is null are dropped; for example, three plans with one null work
        // item give two machine executions.
        ReleasePackageLockMachineExecutions = machinePlans
            .Where(x => x.WorkItem != null)
            .Select(machinePlan =>
                new ReleasePackageLockMachineExecution(new ReleasePackageLockMachineExecutionId(),
                    Id,
                    machinePlan))
            .ToList();

        // The check is on the unfiltered plans. If every plan lacks a work item, the code
        // continues with empty lists. This early return completes without
        // CompletePackageLockReleasing, so the task log is not finished and
        // ReleasePackageLocksHasSucceeded stays false.
        if (machinePlans.None())
        {
            taskLog.Info("There are no packages to be released.");
            return ExecutionOutcome.Complete();
        }

        // Each parallel execution records its machine execution's id and the correlation id of
        // that machine's release plan, one to one with ReleasePackageLockMachineExecutions.
        OctoParallelForReleasePackageLocksExecutions = ReleasePackageLockMachineExecutions.Select(plannedTask =>
                new OctoParallelForReleasePackageLocksExecution(new OctoParallelForReleasePackageLocksExecutionId(),
                    plannedTask.Id,
                    plannedTask.ReleasePackageLockPlan.CorrelationId))
            .ToList();

        var octoProps = CreateReleasePackageLocksProps(stepExecutionProps);

        // ContinueStartingNewTasks means a failing machine does not stop the remaining machines
        // from being started, up to the planner's parallelism at a time.
        var executionOutcome = await ExecutionsOctoParallelForReleasePackageLocks
            .Start(new OctoParallelProps<ReleasePackageLocksProps, OctoParallelForReleasePackageLocksExecution>(
                    octoProps,
                    OctoParallelForReleasePackageLocksExecutions,
                    taskLogFactory,
                    new ParallelSlotProcessor()),
                stepExecutionProps.DeploymentPlanner.GetParallelism(PlannedStep),
                OnTaskFailure.ContinueStartingNewTasks,
                executionCancellation);

        if (executionOutcome.HasError)
        {
            // The error is kept on the step as well as returned, so it stays recorded after this
            // call.
            Error = executionOutcome.ExecutionError;
            return executionOutcome;
        }

        // Executing means slots are still waiting for messages, which HandleStep will deliver; any
        // other non-error status finishes the step now.
        return executionOutcome.Status == ExecutionStatus.Executing ? executionOutcome : CompletePackageLockReleasing(taskLogFactory);
    }

    /// <summary>
    /// Shared finishing path for Start and HandleStep: it finishes the step's task log and then
    /// marks success, so the flag is set only after the log is closed.
    /// </summary>
    ExecutionOutcome CompletePackageLockReleasing(ITaskLogFactory taskLogFactory)
    {
        var taskLog = taskLogFactory.GetTaskLog(PlannedStep);
        taskLogFactory.Finish(taskLog);
        ReleasePackageLocksHasSucceeded = true;
        return ExecutionOutcome.Complete();
    }

    /// <summary>
    /// The timeout event is checked first, so it is handled even after the parallel run has
    /// completed.
    /// </summary>
    public override async Task<ExecutionOutcome> HandleStep(StepExecutionProps props, IMessage message,
        IExecutionCancellation executionCancellation)
    {
        if (message is ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent)
            return await Handle(processExecutionTimedOutEvent, props, executionCancellation);

        // Once the parallel run is completed, or was never created, further messages change
        // nothing and the step keeps reporting Executing.
        if (ExecutionsOctoParallelForReleasePackageLocks is { IsCompleted: false })
        {
            // The props are rebuilt from the current StepExecutionProps for each message, but the
            // list of parallel executions is the one stored on this step, so slot state carries
            // across messages.
            var packageLocksOutcome = await ExecutionsOctoParallelForReleasePackageLocks
                .Handle(new OctoParallelProps<ReleasePackageLocksProps,
                        OctoParallelForReleasePackageLocksExecution>(
                        CreateReleasePackageLocksProps(props),
                        OctoParallelForReleasePackageLocksExecutions,
                        props.TaskLogFactory,
                        new ParallelSlotProcessor()),
                    message,
                    executionCancellation);

            if (packageLocksOutcome.Status == ExecutionStatus.Executing || packageLocksOutcome.HasError)
                return packageLocksOutcome;

            // Messages produced by the parallel run are copied onto the completion outcome so they
            // are not lost when the step finishes.
            return CompletePackageLockReleasing(props.TaskLogFactory).WithMessagesFrom(packageLocksOutcome);
        }

        return ExecutionOutcome.Executing();
    }

    async Task<ExecutionOutcome> Handle(ProcessExecutionTimedOutServiceBusEvent processExecutionTimedOutEvent,
        StepExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // When the toggle is off, the timeout is ignored and the step keeps waiting.
        if (await props.ExecutionFeatureToggles.TerminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken))
        {
            Error = UnresponsiveProcessExecutionError.From(processExecutionTimedOutEvent);
            return ExecutionOutcome.Failed(Error);
        }
        return ExecutionOutcome.Executing();
    }

    /// <summary>
    /// Each call asks the strategy factory for a new strategy instance, so every start and every
    /// handled message gets its own.
    /// </summary>
    ReleasePackageLocksProps CreateReleasePackageLocksProps(StepExecutionProps stepExecutionProps)
        => new(stepExecutionProps.DeploymentPlan,
            stepExecutionProps.DeploymentPlanner,
            PlannedStep,
            stepExecutionProps.TaskLogFactory,
            stepExecutionProps.ReleasePackageLocksStrategyFactory.Create(),
            stepExecutionProps.TaskContext,
            ReleasePackageLockMachineExecutions,
            Id,
            stepExecutionProps.ProcessExecutionId);
}
