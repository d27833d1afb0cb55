// Stand-in for the Sumo Logic Serilog sink (outside code that no registry here serves): written from this program's calls.
// The log collection service is not reached from here: this is a plain stand-in that lets the code
// run. Events given to the sink are dropped, and Serilog's self-log says so once.
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.SumoLogic;

namespace Serilog.Sinks.SumoLogic
{
    public sealed class BufferedSumoLogicSink : ILogEventSink
    {
        readonly Uri endpointUrl;
        int reported;

        public BufferedSumoLogicSink(Uri endpointUrl)
        {
            this.endpointUrl = endpointUrl;
        }

        public void Emit(LogEvent logEvent)
        {
            if (Interlocked.Exchange(ref reported, 1) == 0)
                SelfLog.WriteLine("Sumo Logic sink: this build has no Sumo Logic client; events for {0} are dropped.", endpointUrl.Host);
        }
    }
}

namespace SumoLogic.Logging.Serilog.Extensions
{
    public static class SumoLogicSinkExtensions
    {
        public static LoggerConfiguration BufferedSumoLogic(
            this LoggerSinkConfiguration sinkConfiguration,
            Uri endpointUrl,
            string? sourceName = null,
            string? sourceCategory = null,
            int batchSize = 100,
            ITextFormatter? textFormatter = null)
        {
            return sinkConfiguration.Sink(new BufferedSumoLogicSink(endpointUrl));
        }
    }
}
