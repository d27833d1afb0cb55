using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NodaTime;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;

/// <summary>
/// A script's artifacts could not be collected; carries the error, the task log entries written
/// meanwhile and the context for the next command.
/// </summary>
public record ArtifactsCollectionFailedServiceBusEvent(
    CalamariExecutionId CalamariExecutionId,
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionPhase? CalamariExecutionPhase,
    KnownExecutionErrorDto Error,
    Instant CreatedAt,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    List<LogEventDto> TaskLogs,
    CommandContextDto? ContextForNextCommand) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
