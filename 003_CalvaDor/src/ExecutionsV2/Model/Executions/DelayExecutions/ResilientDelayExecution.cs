/*
 * Delay that hands the wait to the message bus instead of blocking. Start schedules a
 * DelayCompletedSideEffect for delivery after DelayDuration and reports Executing. Handle
 * completes once that message comes back carrying this execution's Id. Any other message leaves
 * the delay Executing, so a caller keeps feeding messages until the matching one arrives.
 */
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using ISideEffect = Octopus.ServiceBus.Abstractions.ISideEffect;

namespace CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;

public class ResilientDelayExecution : BaseDelayExecution
{
    protected ResilientDelayExecution(DelayExecutionId id) : base(id)
    {
        Id = id;
    }

    public ResilientDelayExecution()
    {
    }

    public override async Task<ExecutionOutcome> Start(DelayExecutionProps props,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;        

        // The side effect carries the delay, process, step and machine execution ids.
        // GetProcessExecutionIdOrThrow throws when the step props are not the resilient kind, so
        // this path needs resilient step props.
        return ExecutionOutcome.Executing()
            .WithMessages(new Octopus.ServiceBus.Abstractions.DelayedSideEffect(new DelayCompletedSideEffect(
                    Id,
                    GetProcessExecutionIdOrThrow(props),
                    props.StepExecutionId,
                    props.MachineExecutionId),
                props.DelayDuration));
    }

    public override async Task<ExecutionOutcome>
        Handle(DelayExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        // Matching on Id as well as on type keeps a completion meant for another delay from
        // finishing this one.
        if (message is DelayCompletedSideEffect delayCompleted && delayCompleted.DelayExecutionId.Equals(Id))
        {
            return ExecutionOutcome.Complete();
        }

        return ExecutionOutcome.Executing();
    }

    /// <summary>
    /// Reads the process execution id through the resilient step props, throwing instead of
    /// returning null when they are absent.
    /// </summary>
    private static ProcessExecutionId GetProcessExecutionIdOrThrow(DelayExecutionProps delayExecutionProps)
    {
        return delayExecutionProps.StepExecutionProps
            .GetResilientStepExecutionPropsOrThrow()
            .ProcessExecutionId;
    }
}
