/*
 * Runs a collection of executions across a bounded number of slots and resumes them as messages
 * arrive. ExecutionsOctoParallel owns the shared queue of unstarted execution ids. Each
 * ExecutionsParallelExecutionSlot pulls ids from that queue and runs executions until one reports
 * Executing, then remembers that id so a later Handle call can route a message to it. Start must
 * run before Handle, because Start creates the slots and fills the queue. After each round the
 * slot outcomes are aggregated, errors accumulate, and the parent marks itself completed once the
 * aggregate is no longer Executing.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using static CalvaDor.Orchestration.ServerTasks.OctoParallel;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionsOctoParallel
{
    /// <summary>
    /// Sized by Start and empty until then, so a Handle call before Start processes no slots.
    /// </summary>
    public List<ExecutionsParallelExecutionSlot> ParallelExecutionSlots { get; private set; } = [];
    public OnTaskFailure OnTaskFailure { get; private set; }
    /// <summary>
    /// Errors accumulate across every Start and Handle round and are never cleared, so the final
    /// outcome includes errors from earlier rounds.
    /// </summary>
    public List<KnownExecutionError> AllErrors { get; private set; } = [];
    public bool IsCompleted { get; private set; }
    /// <summary>
    /// Once set, no further executions are dequeued, but executions already paused in slots are
    /// still handled.
    /// </summary>
    public bool ShortCircuitOctoParallelExecution { get; private set; }

    /// <summary>
    /// Holds the ids in AllExecutions order, and slots remove entries from the front as they take
    /// work.
    /// </summary>
    public List<string> UnstartedExecutionIds { get; private set; } = [];

    public bool LeaveTaskLogBlockOpen { get; private set; }

    /// <summary>
    /// Guards the queue because the parallel processor can have several slots dequeuing at the same
    /// time.
    /// </summary>
    readonly object executionDequeueSync = new();

    public async Task<ExecutionOutcome> Start<TProps, TExecution>(OctoParallelProps<TProps, TExecution> props,
        int maxParallelism,
        OnTaskFailure onTaskFailure,
        IExecutionCancellation executionCancellation,
        bool leaveTaskLogBlockOpen = false)
        where TExecution : IOctoParallelExecution<TProps>
    {
        LeaveTaskLogBlockOpen = leaveTaskLogBlockOpen;
        // The slot count is min(execution count, maxParallelism): 5 executions with maxParallelism
        // 3 give 3 slots, 2 executions give 2 slots, and 0 executions give none.
        ParallelExecutionSlots = Enumerable.Range(1, Math.Min(props.AllExecutions.Count, maxParallelism)).Select(_ => new ExecutionsParallelExecutionSlot(null)).ToList();
        OnTaskFailure = onTaskFailure;
        UnstartedExecutionIds = props.AllExecutions.Select(e => e.OctoParallelExecutionId).ToList();
        var executionOutcomes =
            await props.SlotProcessor.Process(ParallelExecutionSlots.ToArray(), (s, executionCancel) => s.Start<TProps, TExecution>(props, this, executionCancel), executionCancellation);
        return ProcessExecutionOutcomes(executionOutcomes, executionCancellation);
    }

    public async Task<ExecutionOutcome> Handle<TProps, TExecution>(OctoParallelProps<TProps, TExecution> props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
        where TExecution : IOctoParallelExecution<TProps>
    {
        // Once completed, later messages are not passed to any slot and the result is reported as
        // complete.
        if (IsCompleted)
        {
            return ExecutionOutcome.Complete();
        }

        var executionOutcomes = await props.SlotProcessor.Process(
            ParallelExecutionSlots.ToArray(),
            (s, cancellation) => s.Handle(props, message, this, cancellation),
            executionCancellation);

        return ProcessExecutionOutcomes(executionOutcomes, executionCancellation);
    }

    public bool TryDequeueNextExecution<TProps, TExecution>(OctoParallelProps<TProps, TExecution> props,
        IExecutionCancellation executionCancellation,
        [NotNullWhen(true)] out TExecution? execution)
        where TExecution : IOctoParallelExecution<TProps>
    {
        execution = default;
        
        // A short circuit or cancellation stops slots from taking more work, and the remaining ids
        // stay unstarted.
        if (ShortCircuitOctoParallelExecution || executionCancellation.IsExecutionCancelling())
        {
            return false;
        }
        
        lock (executionDequeueSync)
        {
            if (UnstartedExecutionIds.Count == 0)
            {
                return false;
            }
            // Taking from index 0 starts executions in the order they appear in AllExecutions.
            var nextExecutionId = UnstartedExecutionIds[0];
            UnstartedExecutionIds.RemoveAt(0);

            execution = props.AllExecutions.First(e => e.OctoParallelExecutionId == nextExecutionId);
            return true;
        }
    }

    public void ShortCircuitOctoParallelExecutionIfError(ExecutionOutcome? outcome)
    {
        // Only a finished outcome that carries an error triggers the short circuit, and only under
        // InterruptOtherExecutions; an error on an outcome that is still Executing does not.
        if (outcome is { Status: ExecutionStatus.Complete, HasError: true } && OnTaskFailure == OnTaskFailure.InterruptOtherExecutions)
        {
            ShortCircuitOctoParallelExecution = true;
        }
    }

    ExecutionOutcome ProcessExecutionOutcomes(ExecutionOutcome[] executionOutcomes,
        IExecutionCancellation executionCancellation)
    {
        // Errors are cached before the checks below, so this round's errors count toward the
        // failure decision.
        CacheErrors(executionOutcomes);
        var executionOutcome = ExecutionOutcome.Aggregate(executionOutcomes);

        // A Handle call after this returns Complete at once whenever the aggregated status here is
        // anything other than Executing.
        IsCompleted = executionOutcome.Status != ExecutionStatus.Executing;
        if (executionOutcome.Status == ExecutionStatus.Executing)
        {
            return executionOutcome;
        }

        // Cancellation is checked before collected errors, so a cancelling run returns the
        // cancellation outcome rather than the error failure.
        if (executionCancellation.IsExecutionCancelling(executionOutcome, out var executionOutcomeIfCancelled))
        {
            return executionOutcomeIfCancelled;
        }

        // Any collected error replaces the aggregate with a failure built from all errors so far,
        // while keeping the aggregate's messages.
        return AllErrors.Count > 0
            ? ExecutionOutcome.Failed(OctoParallelExceptionProcessor.TranslateToTaskCancelledOrActivityFailedException(AllErrors))
                .WithMessagesFrom(executionOutcome)
            : executionOutcome;
    }

    void CacheErrors(ExecutionOutcome[] executionOutcomes)
    {
        AllErrors.AddRange(executionOutcomes.Where(er => er.ExecutionError != null).Select(er => er.ExecutionError!));
    }
}

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionsParallelExecutionSlot
{
    /// <summary>
    /// Null means the slot is idle; the field is set when its execution returns Executing and is
    /// waiting for a message.
    /// </summary>
    public string? CurrentExecutionId { get; private set; }

    /// <summary>
    /// Holds outcomes since the slot last paused, and is cleared whenever the slot reports
    /// Executing so the same messages are not reported twice.
    /// </summary>
    readonly List<ExecutionOutcome> allExecutionOutcomes = [];

    public ExecutionsParallelExecutionSlot(string? currentExecutionId)
    {
        CurrentExecutionId = currentExecutionId;
    }

    public async Task<ExecutionOutcome> Start<TProps, TExecution>(OctoParallelProps<TProps, TExecution> props, ExecutionsOctoParallel parent, IExecutionCancellation executionCancellation)
        where TExecution : IOctoParallelExecution<TProps>
    {
        // Runs executions back to back until the queue empties, the run is short-circuited or
        // cancelled, or an execution pauses.
        while (parent.TryDequeueNextExecution(props, executionCancellation, out var execution))
        {
            var outcome = await execution.Start(props.ExecutionProps, executionCancellation);
            var finalOutcome = ProcessExecutionOutcome(props, execution, outcome, parent);
            if (finalOutcome != null)
            {
                return finalOutcome;
            }
        }

        // Once the queue is drained, returns the aggregate of every outcome this slot collected
        // since it last paused.
        return ExecutionOutcome.Aggregate(allExecutionOutcomes.ToArray());
    }

    public async Task<ExecutionOutcome> Handle<TProps, TExecution>(OctoParallelProps<TProps, TExecution> props, NServiceBus.IMessage message, ExecutionsOctoParallel parent,
        IExecutionCancellation executionCancellation)
        where TExecution : IOctoParallelExecution<TProps>
    {
        // An idle slot has no execution waiting for a message, so it reports Complete.
        if (CurrentExecutionId == null)
        {
            return ExecutionOutcome.Complete();
        }

        var execution = props.AllExecutions.First(e => e.OctoParallelExecutionId == CurrentExecutionId);

        if (!execution.ShouldHandleMessage(message))
        {
            // A message not meant for this execution leaves the execution paused and the slot
            // still Executing.
            return ExecutionOutcome.Executing();
        }

        var outcome = await execution.Handle(props.ExecutionProps, message, executionCancellation);

        var finalOutcome = ProcessExecutionOutcome(props, execution, outcome, parent);
        if (finalOutcome != null) return finalOutcome;

        // The current execution has finished, so the slot goes idle and pulls the next queued
        // execution within the same call.
        CurrentExecutionId = null;
        return await Start(props, parent, executionCancellation);
    }

    ExecutionOutcome? ProcessExecutionOutcome<TProps, TExecution>(OctoParallelProps<TProps, TExecution> props, TExecution currentExecution, ExecutionOutcome executionOutcome,
        ExecutionsOctoParallel parent)
        where TExecution : IOctoParallelExecution<TProps>
    {
        // Recorded before the Executing check so that a paused execution's messages are included
        // in the aggregate returned below.
        allExecutionOutcomes.Add(executionOutcome);

        LogIfErrorAndAttemptToFinishTaskLog(executionOutcome, props.TaskLogFactory, currentExecution.OctoParallelCorrelationId, parent.LeaveTaskLogBlockOpen);

        parent.ShortCircuitOctoParallelExecutionIfError(executionOutcome);

        if (executionOutcome.Status == ExecutionStatus.Executing)
        {
            CurrentExecutionId = currentExecution.OctoParallelExecutionId;
            // Hands back the messages from every outcome since the last pause, wrapped as
            // Executing, then starts a fresh list.
            var aggregatedMessages = ExecutionOutcome.Aggregate(allExecutionOutcomes.ToArray());
            allExecutionOutcomes.Clear();
            return ExecutionOutcome.Executing(aggregatedMessages);
        }

        // Null tells the caller that the execution finished and the slot may take more work.
        return null;
    }
    
    static void LogIfErrorAndAttemptToFinishTaskLog(ExecutionOutcome outcome, ITaskLogFactory taskLogFactory, CorrelationId correlationId, bool leaveTaskLogBlockOpen)
    {
        var taskLog = taskLogFactory.Create(correlationId);

        if (outcome.HasError)
        {
            OctoParallelExceptionProcessor.LogException(taskLog, outcome.ExecutionError!);
        }

        // The log block is finished only once the execution stops executing, and only when the
        // caller has not asked to leave it open.
        if (outcome.Status != ExecutionStatus.Executing && !leaveTaskLogBlockOpen)
        {
            taskLogFactory.Finish(taskLog);
        }
    }
}

public interface IOctoParallelExecution<in TProps> : IGenericExecution<TProps>

{
    string OctoParallelExecutionId { get; }
    CorrelationId OctoParallelCorrelationId { get; }
    /// <summary>
    /// By default every message is accepted; implementations can override this to filter messages.
    /// </summary>
    bool ShouldHandleMessage(NServiceBus.IMessage message)
    {
        return true;
    }
    
}

/// <summary>
/// Bundles what each slot needs: the shared execution props, every execution, the task log factory,
/// and the processor that decides whether slots run in parallel or in sequence.
/// </summary>
public class OctoParallelProps<TProps, TExecution>(
    TProps executionProps,
    IReadOnlyCollection<TExecution> allExecutions,
    ITaskLogFactory taskLogFactory,
    IExecutionSlotProcessor slotProcessor)
where TExecution : IGenericExecution<TProps>
{
    public TProps ExecutionProps { get; } = executionProps;
    public IReadOnlyCollection<TExecution> AllExecutions { get; } = allExecutions;
    public ITaskLogFactory TaskLogFactory { get; } = taskLogFactory;
    public IExecutionSlotProcessor SlotProcessor { get; } = slotProcessor;
}
