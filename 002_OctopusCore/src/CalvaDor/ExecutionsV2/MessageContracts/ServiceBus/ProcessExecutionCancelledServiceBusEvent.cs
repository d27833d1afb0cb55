using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A process execution has been cancelled; its server task is to be cancelled too.
/// </summary>
public record ProcessExecutionCancelledServiceBusEvent(ProcessExecutionId ProcessExecutionId) : IEvent, IHaveProcessExecutionId;
