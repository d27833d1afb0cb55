// Stand-in for the Octopus.Logging library (outside code that no registry here serves): written from this program's calls.
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.OpenTelemetry;
using Serilog.Sinks.Splunk;
using SumoLogic.Logging.Serilog.Extensions;

namespace Octopus.Logging;

/// <summary>Adds the program's sinks to its Serilog configuration, each from the logging settings.</summary>
public static class LoggerConfigurationExtensions
{
    /// <summary>Hands every event on to NLog, whose configuration writes the log files.</summary>
    public static LoggerConfiguration WireUpNLog(this LoggerConfiguration configuration, OctopusLoggingOptions options)
        => configuration.WriteTo.Sink(new NLogSink());

    /// <summary>Keeps the recent events in <see cref="RecentInMemorySink.Instance"/>.</summary>
    public static LoggerConfiguration WireUpRecentLogs(this LoggerConfiguration configuration, OctopusLoggingOptions options)
        => configuration.WriteTo.Sink(RecentInMemorySink.Instance);

    public static LoggerConfiguration AttemptToWireUpSeq(this LoggerConfiguration configuration, OctopusLoggingOptions options)
    {
        var seq = options.Logging.Seq;
        return string.IsNullOrWhiteSpace(seq.ServerUrl)
            ? configuration
            : configuration.WriteTo.Seq(seq.ServerUrl, apiKey: string.IsNullOrWhiteSpace(seq.ApiKey) ? null : seq.ApiKey);
    }

    public static LoggerConfiguration AttemptToWireUpSplunk(this LoggerConfiguration configuration, OctopusLoggingOptions options)
    {
        var splunk = options.Logging.Splunk;
        return string.IsNullOrWhiteSpace(splunk.Host)
            ? configuration
            : configuration.WriteTo.EventCollector(splunk.Host, splunk.Token);
    }

    public static LoggerConfiguration AttemptToWireUpSumo(this LoggerConfiguration configuration, OctopusLoggingOptions options)
    {
        var endpoint = options.Logging.SumoLogic.Endpoint;
        return Uri.TryCreate(endpoint, UriKind.Absolute, out var endpointUri)
            ? configuration.WriteTo.BufferedSumoLogic(endpointUri)
            : configuration;
    }

    public static LoggerConfiguration AttemptToWireUpOpenTelemetry(this LoggerConfiguration configuration, OctopusLoggingOptions options)
    {
        if (!bool.TryParse(options.Logging.OpenTelemetry, out var enabled) || !enabled)
            return configuration;

        var logsConfiguration = OtelExporterConfiguration.ReadLogsConfigurationFromEnvironment();
        if (logsConfiguration == null)
            return configuration;

        return configuration.WriteTo.OpenTelemetry(sink =>
        {
            sink.Endpoint = logsConfiguration.Endpoint;
            sink.Protocol = OtlpProtocol.HttpProtobuf;
            foreach (var header in logsConfiguration.Headers?.GetValues() ?? [])
                sink.Headers[header.Key] = header.Value;
        });
    }

    public static LoggerConfiguration WireUpAdditionalSinks(this LoggerConfiguration configuration, IEnumerable<ILogEventSink> sinks)
    {
        foreach (var sink in sinks)
            configuration = configuration.WriteTo.Sink(sink);
        return configuration;
    }

    /// <summary>Writes a Serilog event to the NLog logger named after its source context.</summary>
    sealed class NLogSink : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var logger = NLog.LogManager.GetLogger(LogEventExtensionMethods.TryGetSourceContext(logEvent) ?? "Octopus");
            var level = logEvent.Level switch
            {
                LogEventLevel.Verbose => NLog.LogLevel.Trace,
                LogEventLevel.Debug => NLog.LogLevel.Debug,
                LogEventLevel.Information => NLog.LogLevel.Info,
                LogEventLevel.Warning => NLog.LogLevel.Warn,
                LogEventLevel.Error => NLog.LogLevel.Error,
                _ => NLog.LogLevel.Fatal
            };
            if (logger.IsEnabled(level))
                logger.Log(level, logEvent.Exception, logEvent.RenderMessage());
        }
    }
}
