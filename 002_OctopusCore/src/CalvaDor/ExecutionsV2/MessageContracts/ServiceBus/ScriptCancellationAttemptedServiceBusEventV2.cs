using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;
using Octopus.Tentacle.Contracts;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A machine was asked to cancel a script: the script's state and exit code afterwards, its new output and the context for the next command.
/// </summary>
public record ScriptCancellationAttemptedServiceBusEventV2(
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
    ScriptCancellationAttemptedServiceBusEventV2.OutputResponse Output) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId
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
