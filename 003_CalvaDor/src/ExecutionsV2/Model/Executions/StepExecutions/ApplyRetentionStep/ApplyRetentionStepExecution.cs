/*
 * Runs the apply-retention step of a deployment. It first checks the tentacle retention period,
 * and if that period keeps everything, the step completes with no machine work. Otherwise it reads
 * the machine IDs recorded in the plan's retention-processing state and loads the matching
 * deployment targets. It builds one machine retention execution per target and starts them through
 * a parallel runner. Later messages go to HandleStep, which rebuilds the runner props from the
 * stored MachineRetentionExecutions list. StartStep and HandleStep both pass the runner's result
 * through CheckForCompletion, which closes the step's task log once the run ends without error.
 */
using Octopus.Core.ExecutionsV2.Machines;
using System.Diagnostics;
using NServiceBus;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;
using MachineId = CalvaDor.MessageContracts.Features.Machines.MachineId;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public class ApplyRetentionStepExecution : StepExecutionBase
{
    /// <summary>
    /// StartStep fills this list. HandleStep hands the same list back to the runner on every later
    /// message, so it must hold the same executions between calls.
    /// </summary>
    public List<MachineRetentionExecution> MachineRetentionExecutions { get; private set; } = [];
    public ExecutionsOctoParallel OctoParallel { get; private set; } = new();

    public ApplyRetentionStepExecution(StepExecutionId id, PlannedStep plannedStep, TraceParent? traceParent, ActivitySpanId spanId)
        : base(id, plannedStep, plannedStep.LogContext.CorrelationId, traceParent, spanId)
    {
    }

    public byte[]? DataVersion { get; private set; }

    public override string StepType => "Apply Retention";

    public override async Task<ExecutionOutcome> StartStep(StepExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // The call also adds the step variables to the manifest and writes the opening log line,
        // so those happen even when the step ends right away.
        var (shouldApplyPolicy, tentacleRetentionPolicy) = ShouldApplyRetentionPolicy(props);
        if (!shouldApplyPolicy)
            return ExecutionOutcome.Complete();

        var targets = await GetDeploymentTargetsThatRequireRetentionProcessing(props, executionCancellation);

        // Entries are grouped by machine ID string. A machine that appears in several entries gets
        // all of its tokens merged later.
        var tokenLookup = props.DeploymentPlan.State.RetentionProcessing.ToLookup(p => p.MachineId);

        // This replaces the list wholesale, with one execution per loaded target.
        MachineRetentionExecutions = targets.Select(t => CreateMachineRetentionExecution(props, tentacleRetentionPolicy, tokenLookup!, t)).ToList();

        var parallelism = props.DeploymentPlanner.GetParallelism(PlannedStep);

        // ContinueStartingNewTasks means a failure on one machine does not stop the runner from
        // starting the remaining machines.
        var result = await OctoParallel.Start(
            CreateOctoParallelProps(props),
            parallelism,
            OnTaskFailure.ContinueStartingNewTasks,
            executionCancellation, false);

        return CheckForCompletion(props, result);
    }

    public override async Task<ExecutionOutcome> HandleStep(StepExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        var result = await OctoParallel.Handle(CreateOctoParallelProps(props),
            message,
            executionCancellation);

        return CheckForCompletion(props, result);
    }

    public (bool ShouldApply, RetentionPeriod TentacleRetentionPolicy) ShouldApplyRetentionPolicy(StepExecutionProps props)
    {
        // The position passed is one past the process's step count.
        props.DeploymentPlan.AddStepVariablesToManifest(PlannedStep, props.DeploymentPlan.Process.Steps.Count + 1);

        props.TaskLogFactory.GetTaskLog(PlannedStep).Info($"Apply retention policies...");
        var tentacleRetentionPolicy = props.DeploymentPlan.Execution.TentacleRetentionPeriod;
        // When the period keeps everything, the returned flag is false and StartStep completes
        // without looking up any targets.
        if (tentacleRetentionPolicy.ShouldKeepForever)
        {
            props.TaskLogFactory.GetTaskLog(PlannedStep).Info($"Tentacle retention policy set to 'keep all'");
            return (false, tentacleRetentionPolicy);
        }

        return (true, tentacleRetentionPolicy);
    }

    OctoParallelProps<MachineRetentionExecutionProps, MachineRetentionExecution> CreateOctoParallelProps(StepExecutionProps props)
    {
        var octoParallelProps = new OctoParallelProps<MachineRetentionExecutionProps, MachineRetentionExecution>(GetMachineRetentionProps(props), MachineRetentionExecutions, props.TaskLogFactory, props.SlotProcessor);
        return octoParallelProps;
    }

    /// <summary>
    /// Duplicate machine IDs are removed first. Every target is then read and kept only if its ID
    /// is in that set, so IDs with no matching target simply yield nothing.
    /// </summary>
    static async Task<ExecutionsDeploymentTarget[]> GetDeploymentTargetsThatRequireRetentionProcessing(StepExecutionProps props, IExecutionCancellation executionCancellation)
    {
        var machineIds = props.DeploymentPlan.State.RetentionProcessing
            .Select(x => x.MachineId)
            .Distinct()
            .ToArray();
        return (await props.DeploymentTargetsReadModel.GetAll(executionCancellation.OperationCancellationToken))
            .Where(x => machineIds.Contains(x.Id))
            .ToArray();
    }

    MachineRetentionExecution CreateMachineRetentionExecution(StepExecutionProps props,
        RetentionPeriod tentacleRetentionPeriod,
        ILookup<string, RequiredRetentionProcessing> tokenLookup,
        ExecutionsDeploymentTarget target)
    {
        // Each target gets its own planned log block under the step's log, named after the target.
        // Its correlation ID is stored so the machine's output lands in that block.
        var taskLog = props.TaskLogFactory.PlanFutureBlock(props.TaskLogFactory.GetTaskLog(PlannedStep), target.Name);
        var taskCorrelationId = taskLog.CorrelationId.ToCorrelationId();
        // Each call creates a fresh execution ID. The tokens are the union of all entries for this
        // machine, with duplicates removed. For example, entries holding [a,b] and [b,c] give
        // [a,b,c].
        return new MachineRetentionExecution(new MachineRetentionExecutionId(),
            target.Id.ToMachineId(),
            tokenLookup[target.Id]
                .SelectMany(x => x.RetentionTokens)
                .Distinct()
                .ToArray(),
            taskCorrelationId,
            tentacleRetentionPeriod.QuantityToKeep,
            tentacleRetentionPeriod.Unit);
    }

    MachineRetentionExecutionProps GetMachineRetentionProps(StepExecutionProps props)
    {
        return new MachineRetentionExecutionProps(
            props.ProcessExecutionId,
            Id,
            props.TagTesterFactory,
            props.TaskLogFactory,
            props.TransientErrorDetectedHandler,
            props.Clock,
            props.DeploymentPlan,
            props.GuidanceState,
            props.ServerTaskId,
            PlannedStep.LogContext.CorrelationId,
            props.GuidanceInterruptionExecutionFactory,
            props.RetentionPolicyCleaner,
            props.FrozenRetentionPolicyCleaner,
            props.DeploymentTargetsReadModel,
            props.ExecutionFeatureToggles,
            props.ConfigurationReadModel,
            props.Logger);
    }

    /// <summary>
    /// An outcome that is still Executing is returned untouched. A finished outcome closes the
    /// step's task log only when it has no error, so a failed outcome leaves the log open.
    /// </summary>
    ExecutionOutcome CheckForCompletion(StepExecutionProps props, ExecutionOutcome outcome)
    {
        if (outcome.Status == ExecutionStatus.Executing)
            return outcome;

        if (!outcome.HasError)
        {
            props.TaskLogFactory.Finish(props.TaskLogFactory.GetTaskLog(PlannedStep));
        }
        return outcome;
    }
}
