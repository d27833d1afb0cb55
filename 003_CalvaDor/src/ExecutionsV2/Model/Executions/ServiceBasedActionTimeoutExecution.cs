/*
 * Runs a wrapped ActionExecutorExecution directly and can enforce a time limit on it. When a
 * timeout is set, Start links a cancellation source to the caller's operation token and schedules
 * that source to cancel after the timeout. The executor then receives the linked token instead of
 * the caller's. After the run, a warning is logged only if the linked token fired while the
 * caller's token did not, meaning the timer caused the cancellation. Handle is never supported.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using Octopus.Core.Util;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions;

/// <summary>
/// Runs an underlying ActionExecutorExecution without depending on ChildExecutionEvent/EventAggregator.
/// Wrap-only policy: no retries, no reconciliation.
/// Also applies an optional execution timeout by canceling the action executor run.
/// </summary>
public class ServiceBasedActionTimeoutExecution : BaseActionTimeoutExecution
{
    /// <summary>
    /// Passes no executor to the base. Only id and timeout are set here.
    /// </summary>
    protected ServiceBasedActionTimeoutExecution(
        ActionTimeoutExecutionId id,
        TimeSpan? executionTimeout)
        : base(id, executionTimeout)
    {
    }

    /// <summary>
    /// Use this for service-based execution.
    /// </summary>
    private ServiceBasedActionTimeoutExecution(
        ActionTimeoutExecutionId id,
        TimeSpan? executionTimeout,
        ActionExecutorExecution actionExecutorExecution)
        : base(id, executionTimeout, actionExecutorExecution)
    {
    }

    /// <summary>
    /// Each call generates a new id. A null timeout means the executor runs with the caller's
    /// cancellation unchanged.
    /// </summary>
    public static ServiceBasedActionTimeoutExecution Create(
        TimeSpan? executionTimeout,
        ActionExecutorExecution actionExecutorExecution) =>
        new ServiceBasedActionTimeoutExecution(new ActionTimeoutExecutionId(), executionTimeout, actionExecutorExecution);

    public override async Task<ExecutionOutcome> Start(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps,
        IExecutionCancellation executionCancellation)
    {
        // The declaration is scoped to the whole method, so the linked source is disposed only
        // after the finally block has read its token.
        await using var cleanupActions = new DisposableCollection();

        // Stays null when no timeout is configured, which turns the finally check into a no-op.
        CancellationTokenSource? linkedCancellationSource = null;
        
        // By default we pass the execution cancellation directly to the executor,
        //  but if a timeout is configured we create a linked explicit cancellation we can access.
        var executionCancellationToUse = executionCancellation;

        if (ExecutionTimeout.HasValue)
        {
            // Linking means the caller cancelling still cancels the executor; the timer only adds
            // a second way to cancel.
            linkedCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(executionCancellation.OperationCancellationToken);
            cleanupActions.Add(linkedCancellationSource);

            // The timer starts now, so the limit covers the whole executor run from this point.
            linkedCancellationSource.CancelAfter(ExecutionTimeout.Value);

            // Log at the start to surface timeout configuration.
            newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget.Verbose(
                $"This step is configured to timeout in {ExecutionTimeout}");
            // The executor sees only the linked token. Cancellation from either the caller or the
            // timer reaches it through this token.
            executionCancellationToUse = new NonResilientExecutionCancellation(linkedCancellationSource.Token);
        }

        try
        {
            // An exception or a normal result both pass through the finally block below.
            return await ActionExecutorExecution.Start(newActionDispatcherExecutionProps, executionCancellationToUse);
        }
        finally
        {
            // If the caller's token is also cancelled, the cancellation is treated as the
            // caller's, and no timeout warning is written.
            if (linkedCancellationSource is not null
                && linkedCancellationSource.Token.IsCancellationRequested
                && !executionCancellation.OperationCancellationToken.IsCancellationRequested
                && ExecutionTimeout.HasValue)
            {
                // Minutes are printed as a double with a plural suffix unless the value is exactly
                // 1. For example, 1 minute prints "1 minute" and 90 seconds prints "1.5 minutes".
                var actionCommand = newActionDispatcherExecutionProps.DispatcherExecutionProps.ActionCommand;
                var taskLogForActionAndTarget =
                    newActionDispatcherExecutionProps.DispatcherExecutionProps.TaskLogForActionAndTarget;
                
                // Timeout-originated cancellation
                taskLogForActionAndTarget.Warn(
                    $"Execution timeout of {ExecutionTimeout.Value.TotalMinutes} minute{(ExecutionTimeout.Value.TotalMinutes.CompareTo(1.0) == 0 ? "" : "s")} reached. Action {@actionCommand.Action.Name} has been cancelled.");
            }
        }
    }

    /// <summary>
    /// Always throws, so callers may only use Start on this execution.
    /// </summary>
    public override Task<ExecutionOutcome> Handle(NewActionDispatcherExecutionProps props, IMessage message,
        IExecutionCancellation executionCancellation)
    {
        throw new NotSupportedException("Service based executions should not need to handle messages");
    }
}
