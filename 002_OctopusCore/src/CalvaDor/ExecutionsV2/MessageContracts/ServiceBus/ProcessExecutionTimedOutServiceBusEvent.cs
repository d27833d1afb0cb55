using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A process execution has had no activity since it was last modified for longer than the timeout.
/// </summary>
public record ProcessExecutionTimedOutServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    Instant LastModified,
    Duration TimeoutDuration,
    Duration OverdueDuration) : IEvent, IHaveProcessExecutionId, IWasUnresponsive;
