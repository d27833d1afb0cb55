using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// Asks for a script file to be written into an offline drop under the given file name.
/// </summary>
public record OfflineDropWriteScriptFileSideEffect(
    OfflineDropOperationId OperationId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    string PlannedActionId,
    MachineId DeploymentTargetId,
    ScriptFileWithContent ScriptFile,
    string FileName) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId;
