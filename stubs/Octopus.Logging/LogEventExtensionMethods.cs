// Stand-in for the Octopus.Logging library (outside code that no registry here serves): written from this program's calls.
using Serilog.Core;
using Serilog.Events;

namespace Octopus.Logging;

public static class LogEventExtensionMethods
{
    /// <summary>The event's SourceContext (the logging type's name), or null when it has none.</summary>
    public static string? TryGetSourceContext(LogEvent logEvent)
    {
        return logEvent.Properties.TryGetValue(Constants.SourceContextPropertyName, out var value)
               && value is ScalarValue { Value: string sourceContext }
            ? sourceContext
            : null;
    }
}
