using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageRetention;

/// <summary>
/// Package retention ran on a machine.
/// </summary>
public record RunPackageRetentionOnMachineSucceededEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    PackageRetentionOnMachineCommandExecutionId PackageRetentionOnMachineCommandExecutionId) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId;
