/*
 * Chainable helpers that add a property to a Serilog LogEvent only when it has a value, returning
 * the same event.
 */
using System.Collections;
using Serilog.Events;

namespace Octopus.Core.Auditing.AuditStream;

internal static class LogEventExtensionMethods
{
    public static LogEvent AddPropertyIfNonNull(this LogEvent logEvent, string propertyName, object? propertyValue)
    {
        if (propertyValue != null)
        {
            logEvent.AddPropertyIfAbsent(new LogEventProperty(propertyName, new ScalarValue(propertyValue)));
        }

        return logEvent;
    }

    public static LogEvent AddListPropertyIfNotNullOrEmpty(this LogEvent logEvent, string propertyName, IList? propertyValue)
    {
        if (propertyValue != null && propertyValue.Count > 0)
        {
            // Empty lists are skipped, and the whole list is wrapped as one scalar value; an
            // existing property with the same name is kept.
            logEvent.AddPropertyIfAbsent(new LogEventProperty(propertyName, new ScalarValue(propertyValue)));
        }

        return logEvent;
    }
}
