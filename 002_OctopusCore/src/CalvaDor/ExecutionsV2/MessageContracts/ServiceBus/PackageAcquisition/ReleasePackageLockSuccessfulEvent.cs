using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The package locks a task held on a machine were released.
/// </summary>
public record ReleasePackageLockSuccessfulEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    ReleasePackageLockMachineExecutionId ReleasePackageLockMachineExecutionId) : IEvent, IHaveProcessExecutionId, IHaveStepExecutionId;
