using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.ServiceBus.Abstractions;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.PackageWorker;

/// <summary>
/// Asks for the package locks a task holds on a package worker to be released.
/// </summary>
public record ReleasePackageLocksOnPackageWorkerSideEffect(
    ExecutionsWorkerDto? WorkerDto,
    ProcessExecutionId ProcessExecutionId,
    CorrelationId CorrelationId,
    string TaskId,
    ReleasePackageLocksOnPackageWorkerExecutionId ReleasePackageLocksOnPackageWorkerExecutionId) : ISideEffect, IHaveProcessExecutionId;
