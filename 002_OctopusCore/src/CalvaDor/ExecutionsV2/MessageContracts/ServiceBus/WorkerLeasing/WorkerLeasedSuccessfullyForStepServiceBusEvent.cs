using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.WorkerPools;
using NServiceBus;
using NodaTime;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// A worker was leased for an action of a step: the worker, its lease and pool.
/// </summary>
public record WorkerLeasedSuccessfullyForStepServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    MachineExecutionId MachineExecutionId,
    WorkerLeasingExecutionId WorkerLeasingExecutionId,
    string WorkerId,
    Instant CreatedAt,
    string WorkerTaskLeaseId,
    string WorkerTaskLeaseName,
    WorkerPoolId WorkerPoolId,
    WorkerDto WorkerDto,
    StepExecutionId StepExecutionId,
    ActionExecutionId ActionExecutionId,
    string ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
