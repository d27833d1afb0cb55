using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// An offline drop's staging directory could not be deleted.
/// </summary>
public record OfflineDropDeleteStagingDirectoryFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    KnownExecutionErrorDto Error) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId;
