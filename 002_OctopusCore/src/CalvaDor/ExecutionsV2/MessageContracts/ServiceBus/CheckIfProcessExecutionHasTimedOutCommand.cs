using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NServiceBus;
using NodaTime;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Sent (and sent again until the deadline) to check whether a process execution has gone without activity for longer than the timeout.
/// </summary>
public record CheckIfProcessExecutionHasTimedOutCommand(
    ProcessExecutionId ProcessExecutionId,
    ServerTaskId ServerTaskId,
    Instant CreatedAt,
    CorrelationId ServerTaskCorrelationId,
    ModellingExecutionId ModellingExecutionId,
    ExecutionType ExecutionType,
    ProjectId ProjectId) : ICommand, IHaveProcessExecutionId;
