/*
 * Converts Halibut log events into ActivityLogElements, copying the message and time and keeping
 * any error text as the detail, which is null when an event has no error.
 */
using System.Collections.Generic;
using System.Linq;
using Halibut.Diagnostics;
using Octopus.Core.Resources;

namespace CalvaDor.Communications.Diagnostics;

public static class TentacleLogMapper
{
    public static List<ActivityLogElement> MapTentacleLogs(IEnumerable<LogEvent> tentacleLogs)
    {
        return tentacleLogs
            .Select(log => new ActivityLogElement
            {
                Category = MapEventType(log.Type),
                MessageText = log.FormattedMessage,
                Detail = log.Error?.ToString(),
                OccurredAt = log.Time
            })
            .ToList();
    }

    /// <summary>
    /// Only Error and ErrorInComms become "Error"; every other event type is reported as "Info".
    /// </summary>
    private static string MapEventType(EventType type)
    {
        return type switch
        {
            EventType.Error => "Error",
            EventType.ErrorInComms => "Error",
            _ => "Info"
        };
    }
}
