using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;

/// <summary>
/// A script on an SSH target made progress (or finished): its state and exit code, the numbered
/// iteration of this report, and the output and task log entries since the last one.
/// </summary>
public record SshScriptExecutionProgressedServiceBusEvent(
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionId CalamariExecutionId,
    CalamariExecutionPhase? CalamariExecutionPhase,
    ProcessState ProcessState,
    int ExitCode,
    CorrelationId TaskLogCorrelationId,
    int Iteration,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    SshScriptExecutionProgressedServiceBusEvent.OutputResponse Output) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId
{
    /// <summary>
    /// The task log entries written since the last report, carried in <see cref="Output"/>.
    /// </summary>
    public List<LogEventDto> TaskLogs => Output.TaskLogs;

    /// <summary>
    /// The script's output lines since the last report, and the task log entries written meanwhile.
    /// </summary>
    public record OutputResponse(List<ProcessOutput> ScriptOutput, List<LogEventDto> TaskLogs);
}
