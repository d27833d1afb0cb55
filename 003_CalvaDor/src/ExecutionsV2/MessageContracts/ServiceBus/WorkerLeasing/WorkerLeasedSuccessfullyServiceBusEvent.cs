using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.WorkerPools;
using NServiceBus;
using NodaTime;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// A worker was leased to acquire a package: its lease, the worker and the request it answers.
/// </summary>
public record WorkerLeasedSuccessfullyServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    string WorkerTaskLeaseId,
    string WorkerId,
    StepExecutionId StepExecutionId,
    Instant CreatedAt,
    WorkerDto WorkerDto,
    WorkerPoolId WorkerPoolId,
    string[] WorkerIdsAtLeaseCap,
    LeaseKey LeaseKey,
    string ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId;
