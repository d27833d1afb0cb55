using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NServiceBus;
using NodaTime;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Sent after a process execution timed out, to check whether the timeout was acted upon; if not, the execution is completed as failed.
/// </summary>
public record CheckIfProcessExecutionTimeoutHasBeenActedUponCommand(
    ProcessExecutionId ProcessExecutionId,
    ServerTaskId ServerTaskId,
    Instant CreatedAt,
    CorrelationId ServerTaskCorrelationId,
    ModellingExecutionId ModellingExecutionId,
    ExecutionType ExecutionType,
    ProjectId ProjectId,
    Instant LastModified,
    Duration TimeoutDuration,
    Duration OverdueDuration) : ICommand, IHaveProcessExecutionId;
