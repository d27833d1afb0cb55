using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// Asks for the package locks a task holds on a machine to be released.
/// </summary>
public record ReleasePackageLockSideEffect(
    ExecutionsMachineDto? DestinationMachineDto,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    CorrelationId CorrelationId,
    string TaskId,
    ReleasePackageLockMachineExecutionId ReleasePackageLockMachineExecutionId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId;
