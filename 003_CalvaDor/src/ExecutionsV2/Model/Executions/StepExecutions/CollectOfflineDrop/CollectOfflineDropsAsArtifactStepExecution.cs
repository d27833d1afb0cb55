/*
 * Runs the step that collects offline drops as artifacts, one child execution per target.
 * StartStep takes the distinct target IDs stored in the plan state and loads those targets. It
 * creates a planned log block and a collect execution for each target, then starts them all
 * through a parallel runner. HandleStep forwards later messages to that runner, using props
 * rebuilt from the same execution list. Unlike the retention step, the runner's outcome is
 * returned as is.
 */
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;

public class CollectOfflineDropsAsArtifactStepExecution : StepExecutionBase
{
    /// <summary>
    /// This is the backing field for the lazily loaded property below. It may be null until the
    /// property is first read.
    /// </summary>
    List<CollectOfflineDropAsArtifactExecution> collectOfflineDropAsArtifactExecutions;

    public List<CollectOfflineDropAsArtifactExecution> CollectOfflineDropAsArtifactExecutions
    {
        get
        {
            // The loader may fill the field first, and an empty list is stored if it is still
            // null. Readers therefore always get a non-null list that later Adds persist into.
            LazyLoader.Load(this, ref collectOfflineDropAsArtifactExecutions);
            return collectOfflineDropAsArtifactExecutions ??= new List<CollectOfflineDropAsArtifactExecution>();
        }
        private set => collectOfflineDropAsArtifactExecutions = value;
    }


    public CollectOfflineDropsAsArtifactStepExecution(StepExecutionId id, PlannedStep plannedStep, Octopus.Diagnostics.OpenTelemetry.TraceParent? traceParent, System.Diagnostics.ActivitySpanId spanId, ILazyLoader? lazyLoader = null)
        : base(id, plannedStep, plannedStep.LogContext.CorrelationId, traceParent!, spanId)
    {
        LazyLoader = lazyLoader!;
        OctoParallel = new ExecutionsOctoParallel();
    }

    public ExecutionsOctoParallel OctoParallel { get; private set; }
    public byte[]? DataVersion { get; private set; }
    public ILazyLoader LazyLoader { get; }

    public override string StepType => "Collect Offline Drop as Artifact";

    public override async Task<ExecutionOutcome> StartStep(StepExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // Duplicate IDs are removed before conversion, so each target gets at most one collect
        // execution.
        var targetIds = props.DeploymentPlan.State.OfflineArtifactTargetIds
            .Distinct()
            .Select(id => id.ToMachineId())
            .ToArray();
        var deploymentTargets = await props.DeploymentTargetsReadModel.TryGetMany(targetIds, executionCancellation.OperationCancellationToken);

        var taskLogFactory = props.TaskLogFactory;
        var parentTaskLog = taskLogFactory.GetTaskLog(PlannedStep);
        foreach (var deploymentTarget in deploymentTargets)
        {
            var futurePlannedBlock = Planned.CreateFutureBlock(deploymentTarget, deploymentTarget.Name, parentTaskLog, taskLogFactory);
            var attemptExecutionResult = CollectOfflineDropAsArtifactExecution.Create(props, new(), futurePlannedBlock.CorrelationId, deploymentTarget);
            // The first target that fails to build aborts the whole step with that error.
            // Executions already added for earlier targets stay in the list.
            if (attemptExecutionResult.HasError)
                return ExecutionOutcome.Failed(attemptExecutionResult.Error);
            CollectOfflineDropAsArtifactExecutions.Add(attemptExecutionResult.Value);
        }
        var parallelism = props.DeploymentPlanner.GetParallelism(PlannedStep);

        // Failures in one target's collection do not stop the runner from starting the other
        // targets.
        return await OctoParallel.Start(CreateOctoParallelProps(props),
            parallelism,
            OnTaskFailure.ContinueStartingNewTasks,
            executionCancellation, false);
    }

    public override async Task<ExecutionOutcome> HandleStep(StepExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        return await OctoParallel.Handle(CreateOctoParallelProps(props),
            message,
            executionCancellation);
    }

    /// <summary>
    /// Props are rebuilt on every call from the current StepExecutionProps, so the executor and log
    /// factory come from the caller each time. The execution list is the stored one.
    /// </summary>
    OctoParallelProps<CollectOfflineDropAsArtifactExecutionProps, CollectOfflineDropAsArtifactExecution> CreateOctoParallelProps(StepExecutionProps props)
    {
        var collectOfflineDropAsArtifactExecutionProps = new CollectOfflineDropAsArtifactExecutionProps(props.ProcessExecutionId,
            Id,
            PlannedStep.LogContext.CorrelationId,
            props.TaskLogFactory,
            props.ServerTaskId,
            props.CollectOfflineDropAsArtifactExecutor);

        var octoParallelProps = new OctoParallelProps<CollectOfflineDropAsArtifactExecutionProps, CollectOfflineDropAsArtifactExecution>(collectOfflineDropAsArtifactExecutionProps, CollectOfflineDropAsArtifactExecutions, props.TaskLogFactory, props.SlotProcessor);
        return octoParallelProps;
    }
}
