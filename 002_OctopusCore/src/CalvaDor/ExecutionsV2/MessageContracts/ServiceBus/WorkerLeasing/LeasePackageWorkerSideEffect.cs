using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// Asks for a package worker to be leased from the pool for acquiring a dependency (skipping workers at their lease cap), shared by requests with the same lease key.
/// </summary>
public record LeasePackageWorkerSideEffect(
    ProcessExecutionId ProcessExecutionId,
    WorkerPoolId WorkerPoolId,
    string[] WorkerIdsAtLeaseCap,
    ServerTaskId ServerTaskId,
    StepExecutionId StepExecutionId,
    LeaseKey LeaseKey,
    string ActionId,
    MachineId DeploymentTargetOnBehalfOf,
    CorrelationId TaskLogCorrelationId,
    ExecutionsDependencyActionExecutionId ExecutionsDependencyActionExecutionId,
    ExecutionsMachineRequiringPackageExecutionId ExecutionsMachineRequiringPackageExecutionId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId;
