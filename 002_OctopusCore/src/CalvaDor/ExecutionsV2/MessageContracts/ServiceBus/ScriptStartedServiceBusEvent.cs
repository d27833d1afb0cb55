using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;
using Octopus.Tentacle.Contracts;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A script was started on a machine (the first version of the event, still handled: its output lines and task log entries stand beside the other fields; the handlers turn it into <see cref="ScriptStartedServiceBusEventV2"/>).
/// </summary>
public record ScriptStartedServiceBusEvent(
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionId CalamariExecutionId,
    CalamariExecutionPhase CalamariExecutionPhase,
    Instant CreatedAt,
    MachineId MachineId,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CommandContextDto ContextForNextCommand,
    ProcessState ProcessState,
    int? ExitCode,
    List<ProcessOutput> ScriptOutput,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
