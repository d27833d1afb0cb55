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
/// The status of a script was read from its machine: its state and exit code, its new output and the context for the next command.
/// </summary>
public record ScriptStatusCheckedServiceBusEventV2(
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
    ScriptStatusCheckedServiceBusEventV2.OutputResponse Output) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId
{
    /// <summary>
    /// The task log entries written while the machine was asked, carried in <see cref="Output"/>.
    /// </summary>
    public List<LogEventDto> TaskLogs => Output.TaskLogs;

    /// <summary>
    /// The script's output lines the machine returned, and the task log entries written meanwhile.
    /// </summary>
    public record OutputResponse(List<ProcessOutput> ScriptOutput, List<LogEventDto> TaskLogs);
}
