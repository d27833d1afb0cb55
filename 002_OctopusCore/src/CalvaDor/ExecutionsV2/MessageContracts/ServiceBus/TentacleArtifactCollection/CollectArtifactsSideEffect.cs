using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;

/// <summary>
/// Asks for the artifacts a finished script listed to be fetched from the machine (directly or
/// through the worker) and stored against the task.
/// </summary>
public record CollectArtifactsSideEffect(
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
    CorrelationId? TaskLogCorrelationId,
    CommandContextDto? CommandContext,
    List<CollectedArtifactDto> Artifacts) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
