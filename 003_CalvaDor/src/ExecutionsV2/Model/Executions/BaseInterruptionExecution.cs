/*
 * Abstract base for interruption executions that run with InterruptionExecutionProps. It holds
 * their ids, the known execution error and a retry flag that subclasses set. The Factory delegate
 * lets callers build a concrete subclass from only an error and a process execution id.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public abstract class BaseInterruptionExecution : ReentrantExecution<InterruptionExecutionProps>
{
    public delegate BaseInterruptionExecution Factory(KnownExecutionError executionError, ProcessExecutionId processExecutionId);

    /// <summary>
    /// Leaves ExecutionError null, so a subclass built through this constructor has no error to
    /// read.
    /// </summary>
    protected BaseInterruptionExecution(InterruptionExecutionId id, ProcessExecutionId processExecutionId)
    {
        Id = id;
        ProcessExecutionId = processExecutionId;
        ExecutionError = null;
    }

    protected BaseInterruptionExecution(InterruptionExecutionId id, KnownExecutionError executionError, ProcessExecutionId processExecutionId)
    {
        Id = id;
        ExecutionError = executionError;
        ProcessExecutionId = processExecutionId;
    }

    public InterruptionExecutionId Id { get; private set;  }
    public ProcessExecutionId ProcessExecutionId { get; private set; }
    public KnownExecutionError ExecutionError { get; private set; }

    public bool IsInterruptionOutcomeRetryExecution { get; protected set; }
    public byte[] DataVersion { get; private set; }
}
