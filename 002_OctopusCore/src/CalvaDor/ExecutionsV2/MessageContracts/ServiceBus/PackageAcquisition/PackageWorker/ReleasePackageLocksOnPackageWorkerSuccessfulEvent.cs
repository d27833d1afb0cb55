using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.PackageWorker;

/// <summary>
/// The package locks a task held on a package worker were released.
/// </summary>
public record ReleasePackageLocksOnPackageWorkerSuccessfulEvent(
    ProcessExecutionId ProcessExecutionId,
    ReleasePackageLocksOnPackageWorkerExecutionId ReleasePackageLocksOnPackageWorkerExecutionId) : IEvent, IHaveProcessExecutionId;
