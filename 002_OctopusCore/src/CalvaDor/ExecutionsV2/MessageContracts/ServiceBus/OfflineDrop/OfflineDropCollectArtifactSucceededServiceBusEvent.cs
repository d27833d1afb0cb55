using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using NServiceBus;
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// An offline drop was stored as an artifact of the server task, under the attachment key.
/// </summary>
public record OfflineDropCollectArtifactSucceededServiceBusEvent(
    ProcessExecutionId ProcessExecutionId,
    StepExecutionId StepExecutionId,
    ServerTaskId ServerTaskId,
    ContentAttachmentKey ContentAttachmentKey,
    string ArtifactName,
    CorrelationId CorrelationId,
    List<LogEventDto> TaskLogs) : IEvent, IEventWithTaskLogs, IHaveProcessExecutionId, IHaveStepExecutionId;
