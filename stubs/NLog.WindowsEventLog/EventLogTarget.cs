// Stand-in for the NLog.WindowsEventLog package (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;
using System.Runtime.Versioning;
using NLog.Layouts;

namespace NLog.Targets;

/// <summary>
/// The "EventLog" target: writes each log event to the Windows event log, under <see cref="Source"/>
/// in <see cref="Log"/>, with an entry type from the event's level.
/// </summary>
[Target("EventLog")]
[SupportedOSPlatform("windows")]
public class EventLogTarget : TargetWithLayout
{
    /// <summary>The event source the entries are written under (created in <see cref="Log"/> when missing).</summary>
    public Layout Source { get; set; } = AppDomain.CurrentDomain.FriendlyName;

    /// <summary>The event log the source belongs to.</summary>
    public string Log { get; set; } = "Application";

    protected override void Write(LogEventInfo logEvent)
    {
        var source = RenderLogEvent(Source, logEvent);
        if (!EventLog.SourceExists(source))
            EventLog.CreateEventSource(source, Log);

        EventLog.WriteEntry(source, RenderLogEvent(Layout, logEvent), ToEntryType(logEvent.Level));
    }

    static EventLogEntryType ToEntryType(LogLevel level)
    {
        if (level >= LogLevel.Error)
            return EventLogEntryType.Error;
        if (level == LogLevel.Warn)
            return EventLogEntryType.Warning;
        return EventLogEntryType.Information;
    }
}
