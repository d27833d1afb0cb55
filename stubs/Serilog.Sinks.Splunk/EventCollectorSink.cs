// Stand-in for the Splunk Serilog sink (outside code that no registry here serves): written from this program's calls.
// The Splunk HTTP event collector is not reached from here: this is a plain stand-in that lets the
// code run. Events given to the sink are dropped, and Serilog's self-log says so once.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;

namespace Serilog.Sinks.Splunk;

public sealed class EventCollectorSink : ILogEventSink
{
    readonly string splunkHost;
    int reported;

    public EventCollectorSink(string splunkHost)
    {
        this.splunkHost = splunkHost;
    }

    public void Emit(LogEvent logEvent)
    {
        if (Interlocked.Exchange(ref reported, 1) == 0)
            SelfLog.WriteLine("Splunk sink: this build has no Splunk event collector client; events for {0} are dropped.", splunkHost);
    }
}

public static class SplunkLoggingConfigurationExtensions
{
    public static LoggerConfiguration EventCollector(
        this LoggerSinkConfiguration configuration,
        string splunkHost,
        string? eventCollectorToken,
        int batchIntervalInSeconds = 2)
    {
        return configuration.Sink(new EventCollectorSink(splunkHost));
    }
}
