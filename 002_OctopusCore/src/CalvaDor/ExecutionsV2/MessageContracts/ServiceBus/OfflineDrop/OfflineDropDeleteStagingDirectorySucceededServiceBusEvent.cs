using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// An offline drop's staging directory was deleted.
/// </summary>
public record OfflineDropDeleteStagingDirectorySucceededServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId;
