/*
 * Contract for delay executions. Start begins the delay and Handle reacts to later bus messages;
 * both return an ExecutionOutcome and take the execution's cancellation. The parameterless
 * constructor assigns a new DelayExecutionId(), and that is the constructor both factories call.
 */
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.ExecutionsV2.Model.Executions.DelayExecutions;

public abstract class BaseDelayExecution
{
    public abstract Task<ExecutionOutcome> Start(DelayExecutionProps props,
        IExecutionCancellation executionCancellation);

    public abstract Task<ExecutionOutcome>
        Handle(DelayExecutionProps props, IMessage message, IExecutionCancellation executionCancellation);

    protected BaseDelayExecution(DelayExecutionId id)
    {
        Id = id;
    }

    protected BaseDelayExecution()
    {
        Id = new DelayExecutionId();
    }

    public DelayExecutionId Id { get; protected set; }

    public byte[] DataVersion { get; private set; }
}
