/*
 * Serilog sink that forwards each event to NLog. The level is mapped to NLog's, a string
 * SourceContext picks the NLog logger name, the formatter's output becomes the message, and every
 * Serilog property is copied as a string.
 */
using System.IO;
using NLog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Octopus.Migrator.Cli.Orchestration.Logging;

class NLogSink : ILogEventSink
{
    readonly ITextFormatter formatter;

    public NLogSink(ITextFormatter formatter)
    {
        this.formatter = formatter;
    }

    /// <summary>
    /// Maps the six Serilog levels one to one onto NLog levels. Any undefined value is treated as
    /// Trace.
    /// </summary>
    static LogLevel GetMappedLogLevel(LogEventLevel source)
    {
        //Mapping thanks to https://github.com/Criteo/Serilog.Sinks.NLog?utm_source=pocket_mylist
        return source switch
        {
            LogEventLevel.Verbose => LogLevel.Trace,
            LogEventLevel.Debug => LogLevel.Debug,
            LogEventLevel.Information => LogLevel.Info,
            LogEventLevel.Warning => LogLevel.Warn,
            LogEventLevel.Error => LogLevel.Error,
            LogEventLevel.Fatal => LogLevel.Fatal,
            _ => LogLevel.Trace,
        };
    }

    public void Emit(LogEvent logEvent)
    {
        LogLevel level = GetMappedLogLevel(logEvent.Level);
        Exception exception = logEvent.Exception;

        string sourceContext = "Default"; // "default" logger name in NLog
        // Only a plain string SourceContext, as set by ForContext(Type) in LoggingModule, is used.
        // Any other value keeps the Default logger.
        if (logEvent.Properties.TryGetValue("SourceContext", out var sourceContextProperty)
            && sourceContextProperty is ScalarValue { Value: string stringValue })
            sourceContext = stringValue;

        using (StringWriter writer = new(new System.Text.StringBuilder()))
        {
            formatter.Format(logEvent, writer);
            LogEventInfo eventInfo = new(level, sourceContext, writer.ToString()) { Exception = exception };

            foreach ((string propertyKey, LogEventPropertyValue logEventPropertyValue) in logEvent.Properties)
            {
                // The "l" format renders a string scalar without quotes, so a value abc is stored
                // as abc rather than "abc". Non-string values use their default rendering.
                string formatString = (logEventPropertyValue as ScalarValue)?.Value is string ? "l" : null;
                eventInfo.Properties[propertyKey] = logEventPropertyValue.ToString(formatString, null);
            }

            LogManager.GetLogger(sourceContext).Log(eventInfo);
        }
    }
}
