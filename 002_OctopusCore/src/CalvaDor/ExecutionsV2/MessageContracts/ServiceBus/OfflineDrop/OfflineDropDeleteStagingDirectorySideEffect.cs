using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// Asks for an offline drop's staging directory to be deleted once its artifact is stored.
/// </summary>
public record OfflineDropDeleteStagingDirectorySideEffect(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineId MachineId,
    string StagingDirectory) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId;
