using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// Asks for a worker from the pool to be leased to acquire a package for an action (on behalf of a deployment target).
/// </summary>
public record LeaseWorkerSideEffect(
    ProcessExecutionId ProcessExecutionId,
    WorkerPoolId WorkerPoolId,
    string[] WorkerIdsAtLeaseCap,
    ServerTaskId ServerTaskId,
    StepExecutionId StepExecutionId,
    LeaseKey LeaseKey,
    string ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CorrelationId TaskLogCorrelationId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId;
