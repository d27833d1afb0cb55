using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;

/// <summary>
/// The lease on a package worker was released.
/// </summary>
public record PackageWorkerReleasedSuccessfullyServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    DischargePackageWorkerExecutionId DischargePackageWorkerExecutionId,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId;
