/*
 * Delay that waits in-process. Start awaits Task.Delay for DelayDuration and then completes, so
 * the whole wait happens inside one call and nothing is left to resume from a message.
 */
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;

public class NonResilientDelayExecution : BaseDelayExecution
{
    public override async Task<ExecutionOutcome> Start(DelayExecutionProps props,
        IExecutionCancellation executionCancellation)
    {
        // Cancelling the operation token ends the wait early with a TaskCanceledException instead
        // of an outcome.
        await Task.Delay(props.DelayDuration, executionCancellation.OperationCancellationToken);
        return ExecutionOutcome.Complete();
    }

    public override Task<ExecutionOutcome>
        Handle(DelayExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        // Start never leaves this execution Executing, so no message is expected to reach it.
        throw new NotSupportedException($"This execution is only for use in the V1 pipeline and should not handle messages.");
    }
}
