using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageRetention;

/// <summary>
/// Package retention failed on a machine, with the error.
/// </summary>
public record RunPackageRetentionOnMachineFailedEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    PackageRetentionOnMachineCommandExecutionId PackageRetentionOnMachineCommandExecutionId,
    KnownExecutionErrorDto Exception) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId;
