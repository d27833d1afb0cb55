using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;

/// <summary>
/// A script on an SSH target could not be run, with the error and the task log entries written meanwhile.
/// </summary>
public record SshScriptExecutionFailedServiceBusEvent(
    CalamariExecutionId CalamariExecutionId,
    ScriptExecutionId ScriptExecutionId,
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    MachineExecutionId MachineExecutionId,
    ActionExecutionId ActionExecutionId,
    CalamariExecutionPhase? CalamariExecutionPhase,
    KnownExecutionErrorDto Error,
    string? ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
