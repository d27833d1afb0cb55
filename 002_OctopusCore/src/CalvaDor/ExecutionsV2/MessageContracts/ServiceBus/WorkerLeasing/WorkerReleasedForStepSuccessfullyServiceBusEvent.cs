using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using NServiceBus;
using NodaTime;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// The worker leased for an action of a step was released.
/// </summary>
public record WorkerReleasedForStepSuccessfullyServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    MachineExecutionId MachineExecutionId,
    WorkerReleasingExecutionId WorkerReleasingExecutionId,
    Instant CreatedAt,
    StepExecutionId StepExecutionId,
    ActionExecutionId ActionExecutionId,
    string ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
