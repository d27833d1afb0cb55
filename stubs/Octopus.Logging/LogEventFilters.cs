// Stand-in for the Octopus.Logging library (outside code that no registry here serves): written from this program's calls.
using Serilog.Core;
using Serilog.Events;

namespace Octopus.Logging;

/// <summary>
/// Lets Halibut's events through only at or above the level set in
/// OCTOPUS__Logging__Context__Halibut__LogEventLevel; with that unset (or not a level), none of
/// them is written. Events from every other source pass.
/// </summary>
public class HalibutLogEventFilter : ILogEventFilter
{
    public const string LogEventLevelEnvironmentVariable = "OCTOPUS__Logging__Context__Halibut__LogEventLevel";

    readonly LogEventLevel? minimumLevel;

    public HalibutLogEventFilter()
    {
        var configured = Environment.GetEnvironmentVariable(LogEventLevelEnvironmentVariable);
        minimumLevel = Enum.TryParse(configured, true, out LogEventLevel level) ? level : null;
    }

    public bool IsEnabled(LogEvent logEvent)
    {
        var sourceContext = LogEventExtensionMethods.TryGetSourceContext(logEvent);
        if (sourceContext == null || !sourceContext.StartsWith("Halibut", StringComparison.Ordinal))
            return true;

        return minimumLevel != null && logEvent.Level >= minimumLevel.Value;
    }
}

/// <summary>
/// Cuts the framework's chatter: as a filter it drops Microsoft.* and System.* events below
/// Warning (the host's start and stop lines, Microsoft.Hosting.Lifetime, stay); as an enricher it
/// takes the framework's EventId property off the events it keeps, which says nothing the message
/// does not.
/// </summary>
public class MicrosoftNoiseReductionEnricher : ILogEventFilter, ILogEventEnricher
{
    public bool IsEnabled(LogEvent logEvent)
    {
        if (!IsFrameworkEvent(logEvent, out var sourceContext))
            return true;

        return logEvent.Level >= LogEventLevel.Warning || sourceContext.StartsWith("Microsoft.Hosting.Lifetime", StringComparison.Ordinal);
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        if (IsFrameworkEvent(logEvent, out _))
            logEvent.RemovePropertyIfPresent("EventId");
    }

    static bool IsFrameworkEvent(LogEvent logEvent, out string sourceContext)
    {
        sourceContext = LogEventExtensionMethods.TryGetSourceContext(logEvent) ?? string.Empty;
        return sourceContext.StartsWith("Microsoft.", StringComparison.Ordinal) || sourceContext.StartsWith("System.", StringComparison.Ordinal);
    }
}
