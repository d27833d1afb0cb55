/*
 * Moves an execution plan through pause, start or resume, cancellation and completion. Each is an
 * asynchronous call that takes an IExecutionCancellation and returns an ExecutionOutcome.
 * Completion and cancellation also take the server task id and creation time.
 */
using System.Threading.Tasks;
using NodaTime;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.V2;

public interface IExecutionUpdatingStrategy
{
    Task<ExecutionOutcome> Pause(ExecutionPlan plan, ProcessExecutionId processExecutionId, IExecutionCancellation executionCancellation);
    /// <summary>
    /// Both Instant parameters are NodaTime timestamps, and completedAt precedes createdAt in the
    /// parameter list, so pass them by name to avoid swapping them.
    /// </summary>
    Task<ExecutionOutcome> CompleteExecution(
        ExecutionPlan plan,
        ServerTaskId serverTaskId,
        CorrelationId serverTaskCorrelationId,
        Instant completedAt,
        Instant createdAt,
        ProcessExecutionId processExecutionId,
        IExecutionCancellation executionCancellation);
    Task<ExecutionOutcome> RaiseStartedOrResumedEvent(ExecutionPlan plan, CorrelationId serverTaskCorrelationId, IExecutionCancellation executionCancellation);
    Task<ExecutionOutcome> RaiseCancelledEvent(ExecutionPlan plan, ServerTaskId serverTaskId, CorrelationId serverTaskCorrelationId, IExecutionCancellation executionCancellation, Instant createdAt,
        ProcessExecutionId processExecutionId);
}
