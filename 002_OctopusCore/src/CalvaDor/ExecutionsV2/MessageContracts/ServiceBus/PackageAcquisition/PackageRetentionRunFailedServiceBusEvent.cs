using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// Package retention failed for a step of a process execution; carries the error's message only.
/// </summary>
public record PackageRetentionRunFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    string ErrorMessage,
    Instant CreatedAt) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId;
