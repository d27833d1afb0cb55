using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// Asks for the lease on a package worker to be released.
/// </summary>
public record ReleasePackageWorkerSideEffect(
    ProcessExecutionId ProcessExecutionId,
    DischargePackageWorkerExecutionId DischargePackageWorkerExecutionId,
    WorkerPoolId WorkerPoolId,
    string WorkerId,
    string WorkerTaskLeaseId,
    CorrelationId TaskLogCorrelationId) : ISideEffect, IHaveProcessExecutionId;
