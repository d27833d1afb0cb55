// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Text;
using NLog;
using NLog.LayoutRenderers;
using NLog.Targets;
using Octopus.Diagnostics;

namespace Octopus.Shared.Diagnostics;

/// <summary>
/// Delivers the lines written through <see cref="Log"/> to NLog, to the logger named after the log
/// (so the logging configuration decides where they go), with the correlation id as a property.
/// </summary>
public class NLogAppender : ILogAppender
{
    public void WriteEvent(LogEvent logEvent)
    {
        var level = ToLevel(logEvent.Category);
        if (level == null) return;

        var name = logEvent.CorrelationId.Split('/')[0];
        var logger = LogManager.GetLogger(string.IsNullOrWhiteSpace(name) ? "Octopus" : name);
        var info = new LogEventInfo(level, logger.Name, logEvent.MessageText)
        {
            Exception = logEvent.Error,
            TimeStamp = logEvent.Occurred.LocalDateTime
        };
        info.Properties["CorrelationId"] = logEvent.CorrelationId;
        logger.Log(info);
    }

    public void WriteEvents(IList<LogEvent> logEvents)
    {
        foreach (var logEvent in logEvents)
            WriteEvent(logEvent);
    }

    public void Flush() => LogManager.Flush();

    /// <summary>Block markers (planned, finished, abandoned) carry no text worth a log line and are left out.</summary>
    static LogLevel? ToLevel(LogCategory category) => category switch
    {
        LogCategory.Trace => LogLevel.Trace,
        LogCategory.Verbose => LogLevel.Debug,
        LogCategory.Planned or LogCategory.PlannedFuture or LogCategory.Finished or LogCategory.Abandoned => null,
        LogCategory.Warning => LogLevel.Warn,
        LogCategory.Error => LogLevel.Error,
        LogCategory.Fatal => LogLevel.Fatal,
        _ => LogLevel.Info
    };
}

/// <summary>
/// The ${octopusLogsDirectory} of the logging configuration: the current instance's logs folder
/// once <c>LogInitializer</c> has set it, until then a Logs folder beside the program.
/// </summary>
[LayoutRenderer("octopusLogsDirectory")]
public class OctopusLogsDirectoryRenderer : LayoutRenderer
{
    static string? logsDirectory;

    public static string LogsDirectory
    {
        get => logsDirectory ?? Path.Combine(AppContext.BaseDirectory, "Logs");
        set => logsDirectory = value;
    }

    protected override void Append(StringBuilder builder, NLog.LogEventInfo logEvent) => builder.Append(LogsDirectory);
}

/// <summary>A log target that drops everything (stands where a platform has no such target).</summary>
public class NullLogTarget : Target
{
    protected override void Write(NLog.LogEventInfo logEvent)
    {
    }
}
