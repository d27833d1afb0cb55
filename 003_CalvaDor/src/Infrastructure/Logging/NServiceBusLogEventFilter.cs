using Serilog.Core;
using Serilog.Events;

namespace CalvaDor.Infrastructure.Logging;

/// <summary>
/// Drops known noisy NServiceBus messages; everything else, including events without a source
/// context, is kept.
/// </summary>
public class NServiceBusLogEventFilter : ILogEventFilter
{
    public bool IsEnabled(LogEvent logEvent)
    {
        var sourceContext = Octopus.Logging.LogEventExtensionMethods.TryGetSourceContext(logEvent);
        if (sourceContext == null)
            return true;

        // Remove pointless log messages related to NServiceBus.License
        if (sourceContext.StartsWith("NServiceBus.LicenseManager"))
            return false;

        // NSB transport peeks, which can fail if the database doesn't exist (yet).
        if (logEvent.Level == LogEventLevel.Debug &&
            sourceContext.StartsWith("NServiceBus.Transport.Sql.Shared.QueuePeeker"))
            return false;

        // Exact source match, combined with a substring test on the raw message template rather
        // than on the rendered text.
        if (sourceContext == "NServiceBus.Newtonsoft.Json.JsonMessageSerializer" &&
            logEvent.MessageTemplate.Text.Contains("TypeNameHandling.Auto"))
            return false;

        return true;
    }
}
