using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// The lease on a package worker could not be released, with the error.
/// </summary>
public record PackageWorkerReleasingFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    DischargePackageWorkerExecutionId DischargePackageWorkerExecutionId,
    KnownExecutionErrorDto Exception,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId;
