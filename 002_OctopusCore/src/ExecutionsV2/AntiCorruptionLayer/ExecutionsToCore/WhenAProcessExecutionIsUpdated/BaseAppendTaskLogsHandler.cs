/*
 * Shared base for the task log handlers: it keeps the injected ITaskLogAppender set and writes
 * mapped log events to every appender, then flushes each appender once per correlation ID in the
 * batch.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Diagnostics;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Shared.Diagnostics;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsUpdated;

public abstract class BaseAppendTaskLogsHandler
{
    private readonly IEnumerable<ITaskLogAppender> appenders;

    protected BaseAppendTaskLogsHandler(IEnumerable<ITaskLogAppender> appenders)
    {
        this.appenders = appenders;
    }

    protected IEnumerable<ITaskLogAppender> Appenders => appenders;

    protected void WriteLogs(IList<LogEventDto> logEventDtos)
    {
        // Correlation IDs are taken from the DTOs and deduplicated. For example, a batch of three
        // events spread over two correlation IDs makes one WriteEvents call and two Flush calls
        // per appender.
        var uniqueCorrelationIds = logEventDtos.Select(x => x.CorrelationId).Distinct().ToList();
        var logEvents = logEventDtos.Select(MapFromLogEventDtoToLogEvent.Map).ToList();
        foreach (var appender in Appenders)
        {
            appender.WriteEvents(logEvents);
            foreach (var uniqueCorrelationId in uniqueCorrelationIds)
                appender.Flush(uniqueCorrelationId);
        }
    }
}
