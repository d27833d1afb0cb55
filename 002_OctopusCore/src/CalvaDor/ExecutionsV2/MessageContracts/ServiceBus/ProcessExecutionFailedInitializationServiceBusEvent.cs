using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A process execution could not initialise its plan; its server task is failed with the reason.
/// </summary>
public record ProcessExecutionFailedInitializationServiceBusEvent(
    ServerTaskId ServerTaskId,
    Instant CompletedAt,
    Instant CreatedAt,
    ProcessExecutionId ProcessExecutionId,
    string FailureReason) : IEvent, IHaveProcessExecutionId;
