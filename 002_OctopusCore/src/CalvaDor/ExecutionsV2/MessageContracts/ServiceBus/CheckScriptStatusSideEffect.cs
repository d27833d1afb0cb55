using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Asks a machine for the status (and new output) of a script it is running.
/// </summary>
public record CheckScriptStatusSideEffect(
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionId CalamariExecutionId,
    MachineId MachineId,
    CalamariExecutionPhase? CalamariExecutionPhase,
    WorkerDto? WorkerArguments,
    CorrelationId ServerTaskCorrelationId,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CorrelationId TaskLogCorrelationId,
    CommandContextDto? CommandContext) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
