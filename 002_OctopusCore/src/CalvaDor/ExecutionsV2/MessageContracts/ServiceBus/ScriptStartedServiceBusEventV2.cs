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
    CalamariExecutionPhase? CalamariExecutionPhase,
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

    /// <summary>
    /// The same event from its first version, whose output lines and task log entries stand beside the other fields.
    /// </summary>
    public static ScriptStartedServiceBusEventV2 FromV1(ScriptStartedServiceBusEvent v1) =>
        new(v1.ScriptExecutionId, v1.ProcessExecutionId, v1.StepExecutionId, v1.MachineExecutionId, v1.ActionExecutionId, v1.CalamariExecutionId, v1.CalamariExecutionPhase, v1.CreatedAt, v1.MachineId, v1.ActionId, v1.DeploymentTargetOnBehalfOf, v1.ContextForNextCommand, v1.ProcessState, v1.ExitCode, new OutputResponse(v1.ScriptOutput, v1.TaskLogs));
}
