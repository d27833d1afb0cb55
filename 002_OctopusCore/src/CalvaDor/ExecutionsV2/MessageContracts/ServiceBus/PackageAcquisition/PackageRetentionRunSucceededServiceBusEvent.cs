using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// Package retention ran to completion for a step of a process execution.
/// </summary>
public record PackageRetentionRunSucceededServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    Instant CreatedAt) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId;
