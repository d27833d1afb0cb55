using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ExecutionUpdated;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A process execution has finished: its server task, when it finished and was created, the task
/// log it writes to, what its plan leaves to persist, and the error it ended with (none when it
/// succeeded) and whether that error is a cancellation.
/// </summary>
public record ProcessExecutionCompletedServiceBusEvent(
    ServerTaskId ServerTaskId,
    Instant CompletedAt,
    Instant CreatedAt,
    CorrelationId ServerTaskCorrelationId,
    ExecutionPlanPersistenceDetailsDto ExecutionPlanPersistenceDetailsDto,
    string? ErrorMessage,
    bool IsCancellationError,
    ProcessExecutionId ProcessExecutionId) : IEvent, IHaveProcessExecutionId
{
    /// <summary>
    /// The execution ended with an error: the senders give an error message only for a failed run.
    /// </summary>
    public bool FailureEncountered => ErrorMessage != null;
}
