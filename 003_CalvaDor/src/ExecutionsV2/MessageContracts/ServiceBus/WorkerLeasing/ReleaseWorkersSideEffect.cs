using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// Asks for the lease on a worker leased for an action to be released.
/// </summary>
public record ReleaseWorkersSideEffect(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    WorkerPoolId WorkerPoolId,
    string WorkerId,
    string WorkerTaskLeaseId,
    string ActionId,
    MachineId? DeploymentTargetOnBehalfOf,
    CorrelationId TaskLogCorrelationId) : ISideEffect, IHaveProcessExecutionId, IHaveStepExecutionId;
