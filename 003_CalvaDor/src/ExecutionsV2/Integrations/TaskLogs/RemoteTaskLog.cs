/*
 * Collects log events in memory for one correlation ID, so a caller can take them as DTOs in
 * batches. The base Log hands events to the overridden WriteEvent, which appends to the list under
 * a lock. FlushToDtos maps the list and empties it under the same lock.
 * RestorePreviouslyFlushedLogs maps DTOs back to events and puts them at the front of the list.
 * Only plain logging is supported: a child context with sensitive values, Abandon and Reinstate
 * all throw UnsupportedInRemoteTaskLogException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.ExecutionsV2;
using Octopus.Shared.Diagnostics;
using Octopus.Tentacle.Contracts.Logging;

namespace CalvaDor.ExecutionsV2.Integrations.TaskLogs;

public class RemoteTaskLog : Log, ITentacleClientTaskLog, IChildContextTaskLog, ITaskLog
{
    readonly Lock logsLock = new();
    readonly List<LogEvent> logs = [];

    public RemoteTaskLog(string correlationId) : base(null)
    {
        CorrelationId = correlationId;
    }

    public override string CorrelationId { get; }

    public bool IsVerboseEnabled => IsEnabled(LogCategory.Verbose);
    public bool IsErrorEnabled => IsEnabled(LogCategory.Error);
    public bool IsFatalEnabled => IsEnabled(LogCategory.Fatal);
    public bool IsInfoEnabled => IsEnabled(LogCategory.Info);
    public bool IsTraceEnabled => IsEnabled(LogCategory.Trace);
    public bool IsWarnEnabled => IsEnabled(LogCategory.Warning);

    /// <summary>
    /// Returns this same instance, so child-context output lands in the same list. Any sensitive
    /// value throws, since nothing here would mask it.
    /// </summary>
    public IChildContextTaskLog ChildContext(TaskLogStateId taskLogStateId, string[] sensitiveValues)
    {
        // Assert
        if (sensitiveValues.Any())
            throw new UnsupportedInRemoteTaskLogException();

        return this;
    }

    public void Abandon()
    {
        throw new UnsupportedInRemoteTaskLogException();
    }

    public void Reinstate()
    {
        throw new UnsupportedInRemoteTaskLogException();
    }

    protected override void WriteEvent(LogEvent logEvent)
    {
        using var _ = logsLock.EnterScope();
        logs.Add(logEvent);
    }

    public List<LogEventDto> FlushToDtos()
    {
        using var _ = logsLock.EnterScope();
        // Mapping and clearing happen under one lock, so an event written concurrently is either
        // in this batch or left for the next, never lost between the two steps.
        var taskLogs = logs.Select(MapFromLogEventToLogEventDto.Map).ToList();
        logs.Clear();
        return taskLogs;
    }

    public void RestorePreviouslyFlushedLogs(List<LogEventDto> taskLogs)
    {
        using var _ = logsLock.EnterScope();
        // Inserting at index 0 keeps restored events ahead of anything logged since the flush, so
        // the list stays in the order events were written.
        logs.InsertRange(0, taskLogs.Select(global::Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers.MapFromLogEventDtoToLogEvent.Map));
    }

    // As per DefaultTentacleStartService, ITaskLog.UpdateProgress doesn't allow publishing info logs, so we need to explicitly cast to the Log implementation here.
    void ITaskLog.UpdateProgress(int progressPercentage, string messageText) => base.UpdateProgress(progressPercentage, messageText);
    // As per DefaultTentacleStartService, ITaskLog.UpdateProgressFormat doesn't allow publishing info logs, so we need to explicitly cast to the Log implementation here.
    void ITaskLog.UpdateProgressFormat(int progressPercentage, string messageFormat, object[] args) => base.UpdateProgressFormat(progressPercentage, messageFormat, args);
}
