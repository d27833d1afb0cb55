/*
 * Abstract base for the execution that runs one attempt of an action for ActionRetryExecution,
 * which calls Start to begin an attempt and Handle for each later message. It holds an id, an
 * optional timeout and, when the three-argument constructor is used, the ActionExecutorExecution
 * it drives.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public abstract class BaseActionTimeoutExecution
{
    public ActionTimeoutExecutionId Id { get; private set; }
    public TimeSpan? ExecutionTimeout { get; private set; }
    public ActionExecutorExecution? ActionExecutorExecution { get; private set; }
    public byte[]? DataVersion { get; private set; }

    protected BaseActionTimeoutExecution(ActionTimeoutExecutionId id, TimeSpan? executionTimeout)
    {
        Id = id;
        ExecutionTimeout = executionTimeout;
    }

    /// <summary>
    /// This constructor also attaches the executor execution; with the other one it stays null.
    /// </summary>
    protected BaseActionTimeoutExecution(ActionTimeoutExecutionId id, TimeSpan? executionTimeout, ActionExecutorExecution actionExecutorExecution) : this(id, executionTimeout)
    {
        ActionExecutorExecution = actionExecutorExecution;
    }

    public abstract Task<ExecutionOutcome> Start(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IExecutionCancellation executionCancellation);

    public abstract Task<ExecutionOutcome> Handle(NewActionDispatcherExecutionProps newActionDispatcherExecutionProps, IMessage message, IExecutionCancellation executionCancellation);
}
