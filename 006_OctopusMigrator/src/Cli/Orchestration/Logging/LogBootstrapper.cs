/*
 * Routes Serilog's static Log.Logger into NLog as plain rendered messages. NLog's auto-shutdown is
 * turned off so that Teardown can flush Serilog first and then flush and stop NLog.
 */
using Serilog;
using Serilog.Formatting.Display;

namespace Octopus.Migrator.Cli.Orchestration.Logging;

static class LogBootstrapper
{
    public static void Bootstrap()
    {
        NLog.LogManager.AutoShutdown = false;
        Log.Logger = new LoggerConfiguration()
            .WriteTo.Sink(new NLogSink(new MessageTemplateTextFormatter("{Message}")))
            .CreateLogger();
    }

    public static void Teardown()
    {
        Log.CloseAndFlush();
        NLog.LogManager.Flush();
        NLog.LogManager.Shutdown();
    }
}
