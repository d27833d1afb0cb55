/*
 * Sets up the process-wide Serilog logger once. It configures NLog first, then builds
 * configuration from optional JSON files and environment variables and binds the Octopus logging
 * options from it. With those options it builds a logger with its sinks, four filters and
 * enrichers that stamp machine, process, thread, application, version and runtime details on each
 * event. Teardown flushes Serilog, shuts NLog down and closes the self-log writer, so it belongs
 * after Bootstrap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Octopus.Core.Versioning;
using Octopus.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Debugging;

namespace CalvaDor.Infrastructure.Logging
{
    internal static class LogBootstrapper
    {
        public static void Bootstrap(string? environmentName = null, IEnumerable<ILogEventSink>? additionalSinks = null)
        {
            // Log.Logger starts as Logger.None, so any assigned logger means Bootstrap already
            // ran, and a repeat call skips everything, including the NLog setup.
            if (Log.Logger != Logger.None)
                return;

            // NLog throws here if no config file is found; Log.Logger has not been assigned yet at
            // that point, so a later call would try the whole setup again.
            LogBootstrapperNLog.Bootstrap(environmentName);

            var assembly = typeof(LogBootstrapper).Assembly;
            var application = assembly.GetName().Name;
            var applicationVersion = assembly.GetInformationalVersion();
            var dotNetRuntimeVersion = Environment.Version;

            // We have to roll our own serilog configuration to get the Application (process name) there.
            var configurationBuilder = new ConfigurationBuilder()
                .AddJsonFile("appsettings.json", true)
                .AddJsonFile("serilog.json", true);

            if (!string.IsNullOrWhiteSpace(environmentName))
            {
                // Files added later override earlier ones, so with environmentName "Development"
                // keys in appsettings.Development.json win over appsettings.json. Every file is
                // optional, so a missing file is skipped.
                configurationBuilder.AddJsonFile("appsettings." + environmentName + ".json", true).AddJsonFile("serilog." + environmentName + ".json", true);
            }

            // Environment variables are added last and so override every JSON file.
            var configuration = configurationBuilder.AddEnvironmentVariables().Build();

            var octopusLogging = new OctopusLoggingOptions();
            configuration.GetSection(OctopusLoggingOptions.Section).Bind(octopusLogging);

            // MinimumLevel.Verbose is called after ReadFrom, so it replaces any minimum level the
            // configuration set; which events are dropped is then left to the filters and sinks.
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .ReadFrom.AppSettings()
                .MinimumLevel.Verbose()
                .WireUpNLog(octopusLogging)
                .WireUpRecentLogs(octopusLogging)
                .AttemptToWireUpSeq(octopusLogging)
                .AttemptToWireUpSplunk(octopusLogging)
                .AttemptToWireUpSumo(octopusLogging)
                .AttemptToWireUpOpenTelemetry(octopusLogging)
                .WireUpAdditionalSinks(additionalSinks ?? Enumerable.Empty<ILogEventSink>())
                .Filter.With<MicrosoftNoiseReductionEnricher>()
                .Filter.With<HalibutLogEventFilter>()
                .Filter.With<NServiceBusLogEventFilter>()
                .Filter.With<GrpcEventLogFilter>()
                .Enrich.With<MicrosoftNoiseReductionEnricher>()
                .Enrich.FromLogContext()
                .Enrich.WithMachineName()
                .Enrich.WithProcessId()
                .Enrich.WithProcessName()
                .Enrich.WithThreadId()
                .Enrich.WithThreadName()
                .Enrich.WithProperty("Application", application, false)
                .Enrich.WithProperty("ApplicationVersion", applicationVersion, false)
                .Enrich.WithProperty("DotNetRuntimeVersion", dotNetRuntimeVersion, false)
                .CreateLogger();

            // Turn on self-logging if selected
            ConfigureSerilogSelfLog(octopusLogging.Logging.SelfLogPath, octopusLogging.Logging.EnableSelfLog);
        }

        /// <summary>
        /// Serilog is flushed before NLog shuts down, so events still buffered in Serilog can reach
        /// NLog-backed output. The self-log writer closes last, so errors raised while flushing can
        /// still be written.
        /// </summary>
        public static void Teardown()
        {
            Log.CloseAndFlush();
            LogBootstrapperNLog.TearDown();
            selfLogWriter?.Close();
        }

        /// <summary>
        /// Kept so Teardown can close it; it stays null when self-logging was never turned on.
        /// </summary>
        static TextWriter? selfLogWriter;

        static void ConfigureSerilogSelfLog(string? selfLogPath, string? enableVar)
        {
            // Self-logging needs a value that parses as true: null, "false" or unparseable text
            // such as "yes" all leave it off.
            if (enableVar == null || !bool.TryParse(enableVar, out var enabled) || !enabled)
                return;

            try
            {
                // Synchronized serializes writes from several threads. With no path, or if opening
                // the file throws, Serilog's internal errors go to standard error instead.
                selfLogWriter = selfLogPath != null
                    ? TextWriter.Synchronized(File.AppendText(selfLogPath))
                    : Console.Error;
            }
            catch
            {
                selfLogWriter = Console.Error;
            }

            SelfLog.Enable(selfLogWriter);
        }
    }
}
