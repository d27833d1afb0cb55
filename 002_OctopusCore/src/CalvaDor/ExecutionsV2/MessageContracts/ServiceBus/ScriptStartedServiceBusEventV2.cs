using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;
using Octopus.Tentacle.Contracts;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A script was started on a machine: its state and exit code so far, its first output and the context for the next command.
/// </summary>
public record ScriptStartedServiceBusEventV2(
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
    ScriptStartedServiceBusEventV2.OutputResponse Output) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId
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
