using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Asks a machine to clean up the workspace of a finished script.
/// </summary>
public record CleanUpTentacleWorkspaceSideEffect(
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionId CalamariExecutionId,
    MachineId MachineId,
    CalamariExecutionPhase? CalamariExecutionPhase,
    WorkerDto? WorkerArguments,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CorrelationId TaskLogCorrelationId,
    CommandContextDto? CommandContext) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
