using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;
using Octopus.Tentacle.Contracts;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A machine was asked to cancel a script (the first version of the event, still handled: its output lines and task log entries stand beside the other fields; the handlers turn it into <see cref="ScriptCancellationAttemptedServiceBusEventV2"/>).
/// </summary>
public record ScriptCancellationAttemptedServiceBusEvent(
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionId CalamariExecutionId,
    CalamariExecutionPhase CalamariExecutionPhase,
    Instant CreatedAt,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CommandContextDto ContextForNextCommand,
    ProcessState ProcessState,
    int? ExitCode,
    List<ProcessOutput> ScriptOutput,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
