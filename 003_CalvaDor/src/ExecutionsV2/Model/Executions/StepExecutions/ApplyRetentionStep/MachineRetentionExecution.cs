/*
 * Applies retention to one machine by working through its retention policy sets one at a time. For
 * each set, StartNextRetentionPolicyCleaning opens a child task-log block, builds per-set props
 * and starts a retention execution wrapped in guidance and transient-error-detection layers.
 * Handle passes later messages to that same wrapper. ProcessExecutionOutcome returns any
 * unfinished outcome unchanged. On completion it logs a warning for any error, closes the block,
 * advances the index and recurses into the next set. Start must run before Handle, because Handle
 * needs the wrapper that Start creates.
 */
using Autofac;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.Machines;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Time;
using Octopus.Core.Resources;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

/// <summary>
/// Runs as one item of a parallel foreach, and its properties carry its progress from Start to
/// later Handle calls.
/// </summary>
public class MachineRetentionExecution : IOctoParallelExecution<MachineRetentionExecutionProps>
{
    public MachineRetentionExecution(
        MachineRetentionExecutionId id,
        MachineId machineId,
        string[] retentionPolicySets,
        CorrelationId correlationId,
        int retentionPeriodQuantityToKeep,
        RetentionUnit retentionPeriodUnit)
    {
        Id = id;
        MachineId = machineId;
        RetentionPolicySets = retentionPolicySets;
        CorrelationId = correlationId;
        RetentionPeriodQuantityToKeep = retentionPeriodQuantityToKeep;
        RetentionPeriodUnit = retentionPeriodUnit;
    }

    public MachineRetentionExecutionId Id { get; private set; }

    public MachineId MachineId { get; private set; }

    public byte[]? DataVersion { get; private set; }

    public string[] RetentionPolicySets { get; private set; }
    /// <summary>
    /// Index of the set being processed. It starts at 0 and moves forward only once a set's
    /// execution completes, so after the last set it equals RetentionPolicySets.Length.
    /// </summary>
    public int CurrentRetentionPolicySetIndex { get; private set; }
    /// <summary>
    /// Throws when the index is past the end, so it is read only while a set is still in progress.
    /// </summary>
    public string CurrentRetentionPolicySets => RetentionPolicySets[CurrentRetentionPolicySetIndex];
    public CorrelationId CorrelationId { get; private set; }
    public int RetentionPeriodQuantityToKeep { get; private set; }
    public RetentionUnit RetentionPeriodUnit { get; private set; }
    /// <summary>
    /// Outermost layer of the current set's execution chain; it is replaced for each new set, and
    /// Handle requires it.
    /// </summary>
    public TransientErrorDetectionForMachineRetentionExecution? TransientErrorDetectionExecution { get; private set; }
    /// <summary>
    /// Correlation id of the current set's log block; both the per-set props and the closing log
    /// depend on it.
    /// </summary>
    public CorrelationId? ChildBlockCorrelationId { get; private set; }
    public string OctoParallelExecutionId => Id.Value;
    public CorrelationId OctoParallelCorrelationId => CorrelationId;

    public async Task<ExecutionOutcome> Start(MachineRetentionExecutionProps props, IExecutionCancellation executionCancellation)
        => await StartNextRetentionPolicyCleaning(props, executionCancellation);

    private async Task<ExecutionOutcome> StartNextRetentionPolicyCleaning(MachineRetentionExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // Ends the loop: with sets ["a","b"], indexes 0 and 1 start work and index 2 returns
        // Complete. An empty array completes at once without opening any log block.
        if (CurrentRetentionPolicySetIndex >= RetentionPolicySets.Length)
        {
            return ExecutionOutcome.Complete();
        }

        var logCorrelationId = props.TaskLogFactory.CreateBlock(
                props.TaskLogFactory
                     .Create(CorrelationId),
                "Applying retention policy using {0} {1} to set {2}",
                RetentionPeriodQuantityToKeep.ToString(),
                RetentionPeriodUnit.ToString(),
                CurrentRetentionPolicySets)
            .CorrelationId
            .ToCorrelationId();

        // Must be set before building props, because CreateRetentionPolicyExecutionProps reads it
        // through GetChildBlockCorrelationIdOrThrow.
        ChildBlockCorrelationId = logCorrelationId;

        var retentionPolicyExecutionProps = await CreateRetentionPolicyExecutionProps(props, executionCancellation);

        // Layers nest from the inside out: guidance wraps the retention execution and
        // transient-error detection wraps guidance, so Start and Handle only talk to the outermost
        // layer.
        var retentionExecution = RetentionPolicyExecution.Create();
        var guidanceExecution =
            new GuidanceForMachineRetentionExecution(new GuidanceExecutionId(), retentionExecution);
        TransientErrorDetectionExecution = new TransientErrorDetectionForMachineRetentionExecution(new TransientErrorDetectionExecutionId(), guidanceExecution);

        var transientErrorDetectionExecutionOutcome = await TransientErrorDetectionExecution.Start(retentionPolicyExecutionProps, executionCancellation);

        return await ProcessExecutionOutcome(props, transientErrorDetectionExecutionOutcome, executionCancellation);
    }

    public async Task<ExecutionOutcome> Handle(MachineRetentionExecutionProps props,
                                               IMessage message,
                                               IExecutionCancellation executionCancellation)
    {
        // Handle is only valid after Start has created the wrapper for the current set.
        var transientErrorDetectionExecution = TransientErrorDetectionExecution ??
                                               throw new InvalidOperationException("This should not happen! TransientErrorDetectionExecution must not be null at this stage of the execution.");

        // Props are rebuilt on every call, so the machine is fetched again from the read model and
        // the set name and child block id come from the current state.
        var retentionPolicyExecutionProps = await CreateRetentionPolicyExecutionProps(props, executionCancellation);

        var transientErrorDetectionExecutionOutcome = await transientErrorDetectionExecution.Handle(retentionPolicyExecutionProps, message, executionCancellation);

        return await ProcessExecutionOutcome(props, transientErrorDetectionExecutionOutcome, executionCancellation);
    }

    private async Task<RetentionPolicyExecutionProps> CreateRetentionPolicyExecutionProps(MachineRetentionExecutionProps props, IExecutionCancellation executionCancellation)
    {
        var machine = await props.DeploymentTargetsReadModel.Get(MachineId, executionCancellation.OperationCancellationToken);
        return new RetentionPolicyExecutionProps(
                                                 props.ProcessExecutionId,
                                                 props.StepExecutionId,
                                                 props.TagTesterFactory,
                                                 props.TaskLogFactory,
                                                 props.TransientErrorDetectedHandler,
                                                 props.Clock,
                                                 props.ExecutionPlan,
                                                 props.StepCorrelationId,
                                                 machine,
                                                 props.ServerTaskId,
                                                 props.GuidanceState.GetRelatedTo(),
                                                 props.GuidanceState.IsMaintenanceModeEnabled(),
                                                 null,
                                                 props.GuidanceInterruptionExecutionFactory,
                                                 CurrentRetentionPolicySets,
                                                 RetentionPeriodQuantityToKeep,
                                                 RetentionPeriodUnit,
                                                 GetChildBlockCorrelationIdOrThrow(),
                                                 props.RetentionPolicyCleaner,
                                                 props.FrozenRetentionPolicyCleaner,
                                                 props.ExecutionFeatureToggles,
                                                 props.ConfigurationReadModel,
                                                 props.Logger);
    }

    private async Task<ExecutionOutcome> ProcessExecutionOutcome(
        MachineRetentionExecutionProps props,
        ExecutionOutcome transientErrorDetectionExecutionOutcome,
        IExecutionCancellation executionCancellation)
    {
        // A non-complete status means the set is still running; the index stays put, so the next
        // Handle resumes the same set.
        if (transientErrorDetectionExecutionOutcome.Status != ExecutionStatus.Complete)
            return transientErrorDetectionExecutionOutcome;

        var log = props.TaskLogFactory.Create(GetChildBlockCorrelationIdOrThrow());
        // An error in a completed outcome is only logged as a warning, and processing still moves
        // on to the next set.
        if (transientErrorDetectionExecutionOutcome.HasError)
        {
            log.Warn(transientErrorDetectionExecutionOutcome.ExecutionError.Message);
        }

        props.TaskLogFactory.Finish(log);
        // Advancing the index before recursing is what moves to the next set; without it the same
        // set would start over.
        CurrentRetentionPolicySetIndex++;

        // Recursion chains through the sets, and messages from the finished set's outcome are
        // attached to whatever the next set returns, including the final Complete.
        return (await StartNextRetentionPolicyCleaning(props, executionCancellation)).WithMessagesFrom(transientErrorDetectionExecutionOutcome);
    }

    private CorrelationId GetChildBlockCorrelationIdOrThrow()
    {
        return ChildBlockCorrelationId ?? throw new InvalidOperationException("This should not happen. ChildBlockCorrelationId should be set.");
    }
}
