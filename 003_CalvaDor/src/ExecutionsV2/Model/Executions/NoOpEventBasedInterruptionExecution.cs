/*
 * Interruption execution that does nothing: starting it and handling a message both finish at once
 * with a Complete outcome, so it never sets the retry flag and never waits for events.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class NoOpEventBasedInterruptionExecution : BaseInterruptionExecution
{
    /// <summary>
    /// Leaves ExecutionError null; because it is private, only code inside this class can call it.
    /// </summary>
    private NoOpEventBasedInterruptionExecution(InterruptionExecutionId id, ProcessExecutionId processExecutionId) : base(id, processExecutionId)
    {
    }
    
    public NoOpEventBasedInterruptionExecution(InterruptionExecutionId id, KnownExecutionError executionError, ProcessExecutionId processExecutionId) : base(id, executionError, processExecutionId)
    {
    }

    protected override async Task<ExecutionOutcome> StartInternal(InterruptionExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // Awaiting a completed task only lets the method keep its async signature; no work is
        // deferred.
        await Task.CompletedTask;
        return ExecutionOutcome.Complete();
    }

    protected override async Task<ExecutionOutcome> HandleInternal(InterruptionExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        return ExecutionOutcome.Complete();
    }
}
