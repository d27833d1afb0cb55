using CalvaDor.ExecutionsV2.MessageContracts.Features.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// Asks for a worker from the pool to be leased for an action of a step (on behalf of a deployment target).
/// </summary>
public record LeaseWorkerForStepSideEffect(
    ProcessExecutionId ProcessExecutionId,
    MachineExecutionId MachineExecutionId,
    WorkerLeasingExecutionId WorkerLeasingExecutionId,
    WorkerPoolId WorkerPoolId,
    ServerTaskId ServerTaskId,
    StepExecutionId StepExecutionId,
    ActionExecutionId ActionExecutionId,
    string ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CorrelationId TaskLogCorrelationId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId, ICanHaveMachineExecutionId, ICanHaveActionExecutionId;
