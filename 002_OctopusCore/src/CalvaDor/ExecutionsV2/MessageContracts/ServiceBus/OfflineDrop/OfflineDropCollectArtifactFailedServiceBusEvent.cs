using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// An offline drop could not be stored as an artifact.
/// </summary>
public record OfflineDropCollectArtifactFailedServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    KnownExecutionErrorDto Error,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId;
