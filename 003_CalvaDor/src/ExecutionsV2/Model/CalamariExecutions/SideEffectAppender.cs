/*
 * Buffers task log events under a single lock and packages them into at most one task-log side
 * effect carrying the mapped events. Flush does nothing, so events leave the buffer only through
 * Clear or ClearSideEffect. The expected order is GetSideEffects and then ClearSideEffect with the
 * returned effect. That call removes as many events from the front as the effect carries, so
 * events written in between stay buffered.
 */
using System.Collections.Generic;
using System.Linq;
using NServiceBus;
using Octopus.Core.Diagnostics;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.ServiceBus.Abstractions;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.CalamariExecutions;

public class SideEffectAppender : ITaskLogAppender
{
    private readonly object logEventsLock = new();
    private readonly List<LogEvent> logEvents = [];

    public void WriteEvent(LogEvent logEvent)
    {
        lock (logEventsLock)
        {
            logEvents.Add(logEvent);
        }
    }

    public void WriteEvents(IEnumerable<LogEvent> logEvents)
    {
        lock (logEventsLock)
        {
            this.logEvents.AddRange(logEvents);
        }
    }

    public void Flush()
    {
        // do nothing
    }

    public void Flush(string correlationId)
    {
        // do nothing
    }

    public IEnumerable<ISideEffect> GetSideEffects()
    {
        lock (logEventsLock)
        {
            // An empty buffer yields no side effect at all, not an empty one.
            if (logEvents.Count <= 0)
                return [];
            
            var sideEffect = new AppendToTaskLogSideEffect
            {
                LogEvents = logEvents
                    .Select(MapFromLogEventToLogEventDto.Map)
                    .ToList()
            };
            return [sideEffect];
        }
    }

    public void Clear()
    {
        lock (logEventsLock)
        {
            logEvents.Clear();
        }
    }

    /// <summary>
    /// Only a task-log side effect removes the events it holds from the buffer; any other kind of
    /// side effect leaves the events in place.
    /// </summary>
    public void ClearSideEffect(ISideEffect sideEffect)
    {
        if (sideEffect is AppendToTaskLogSideEffect appendSideEffect)
        {
            lock (logEventsLock)
            {
                // The count is capped so RemoveRange cannot throw if the buffer shrank meanwhile,
                // for example after Clear; removing from the front matches because events are only
                // appended.
                var count = appendSideEffect.LogEvents.Count();
                if (count > logEvents.Count)
                    count = logEvents.Count;
                logEvents.RemoveRange(0, count);
            }
        }
    }
}
