using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The package locks a task held on a machine could not be released, with the error.
/// </summary>
public record ReleasePackageLockFailedEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    ReleasePackageLockMachineExecutionId ReleasePackageLockMachineExecutionId,
    KnownExecutionErrorDto Exception) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId;
