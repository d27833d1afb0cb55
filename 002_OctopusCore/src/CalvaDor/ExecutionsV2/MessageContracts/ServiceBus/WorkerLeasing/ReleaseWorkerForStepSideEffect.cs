using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// Asks for the worker leased for an action of a step to be released (by pool, worker and lease).
/// </summary>
public record ReleaseWorkerForStepSideEffect(
    ProcessExecutionId ProcessExecutionId,
    MachineExecutionId MachineExecutionId,
    WorkerReleasingExecutionId WorkerReleasingExecutionId,
    WorkerPoolId WorkerPoolId,
    string WorkerId,
    string WorkerTaskLeaseId,
    string WorkerTaskLeaseName,
    StepExecutionId StepExecutionId,
    ActionExecutionId ActionExecutionId,
    string ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CorrelationId TaskLogCorrelationId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
