using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;
using Octopus.Tentacle.Contracts;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The status of a script was read from its machine (the first version of the event, still handled: its output lines and task log entries stand beside the other fields; the handlers turn it into <see cref="ScriptStatusCheckedServiceBusEventV2"/>).
/// </summary>
public record ScriptStatusCheckedServiceBusEvent(
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionId CalamariExecutionId,
    CalamariExecutionPhase CalamariExecutionPhase,
    ProcessState ProcessState,
    int? ExitCode,
    CorrelationId ServerTaskCorrelationId,
    Instant CreatedAt,
    MachineId MachineId,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CommandContextDto ContextForNextCommand,
    List<ProcessOutput> ScriptOutput,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
