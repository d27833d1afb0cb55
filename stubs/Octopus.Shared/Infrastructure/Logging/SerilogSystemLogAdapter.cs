// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Diagnostics;
using Octopus.Shared.Security.Masking;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Octopus.Shared.Infrastructure.Logging;

/// <summary>
/// The program's own log (<see cref="ISystemLog"/>) written through a Serilog logger: each log
/// category goes to the Serilog level nearest to it, with sensitive values masked first.
/// </summary>
public class SerilogSystemLogAdapter : ISystemLog
{
    readonly ILogger logger;
    readonly SensitiveDataMask mask = new();
    readonly object gate = new();

    public SerilogSystemLogAdapter(ILogger logger)
    {
        this.logger = logger;
    }

    public string CorrelationId => "system";

    public bool IsEnabled(LogCategory category) => logger.IsEnabled(ToLevel(category));

    public void WithSensitiveValues(string[] sensitiveValues)
    {
        lock (gate) mask.MaskInstancesOf(sensitiveValues);
    }

    public void WithSensitiveValue(string sensitiveValue) => WithSensitiveValues(new[] { sensitiveValue });

    public void Write(LogCategory category, string messageText) => Write(category, null, messageText);

    public void Write(LogCategory category, Exception error) => Write(category, error, error.Message);

    public void Write(LogCategory category, Exception? error, string messageText)
    {
        string? masked;
        lock (gate) masked = mask.ApplyTo(messageText);
        // The text is passed as a property so that braces in it are not read as a message template.
        logger.Write(ToLevel(category), error, "{Message:l}", masked);
    }

    public void UpdateProgress(int progressPercentage, string messageText)
        => Write(LogCategory.Progress, $"{messageText} ({progressPercentage}%)");

    public void Flush()
    {
    }

    static LogEventLevel ToLevel(LogCategory category) => category switch
    {
        LogCategory.Trace => LogEventLevel.Verbose,
        LogCategory.Verbose => LogEventLevel.Debug,
        LogCategory.Warning => LogEventLevel.Warning,
        LogCategory.Error => LogEventLevel.Error,
        LogCategory.Fatal => LogEventLevel.Fatal,
        _ => LogEventLevel.Information
    };
}

public static class SerilogLoggerExtensionMethods
{
    /// <summary>The Serilog logger seen as the program's own log.</summary>
    public static ISystemLog AsISystemLog(this ILogger logger) => new SerilogSystemLogAdapter(logger);

    /// <summary>Keeps the events written to the logger in memory (in order), to be replayed into another logger later.</summary>
    public static LoggerConfiguration InMemory(this LoggerSinkConfiguration sinkConfiguration, out IReadOnlyList<LogEvent> events)
    {
        var sink = new InMemorySink();
        events = sink.Events;
        return sinkConfiguration.Sink(sink);
    }

    class InMemorySink : ILogEventSink
    {
        readonly List<LogEvent> events = new();

        public IReadOnlyList<LogEvent> Events => events;

        public void Emit(LogEvent logEvent)
        {
            lock (events) events.Add(logEvent);
        }
    }
}
