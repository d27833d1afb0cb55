using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition.PackageWorker;

/// <summary>
/// The package locks a task held on a package worker could not be released, with the error.
/// </summary>
public record ReleasePackageLocksOnPackageWorkerFailedEvent(
    ProcessExecutionId ProcessExecutionId,
    ReleasePackageLocksOnPackageWorkerExecutionId ReleasePackageLocksOnPackageWorkerExecutionId,
    KnownExecutionErrorDto Exception) : IEvent, IHaveProcessExecutionId;
