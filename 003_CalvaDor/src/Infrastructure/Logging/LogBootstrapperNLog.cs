using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using Octopus.Core.Startup;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Infrastructure.Logging
{
    /// <summary>
    /// Loads the NLog configuration file next to the assembly and routes legacy log messages into
    /// NLog.
    /// </summary>
    internal static class LogBootstrapperNLog
    {
        static readonly object locker = new object();

        public static void Bootstrap(string? environmentName)
        {
            // The lock keeps concurrent callers from registering renderers and loading
            // configuration at the same time.
            lock (locker)
            {
                // Register custom layout renderers
                NLog.LayoutRenderers.LayoutRenderer
                    .Register("octopusLogsDirectory", typeof(OctopusLogsDirectoryRenderer));

                // Don't auto-flush the logs; we'll do that when the process shuts down.
                LogManager.AutoShutdown = false;

                // Register NLog extension points
                if (OperatingSystem.IsWindows())
                {
                    Target.Register<EventLogTarget>("EventLog");
                }
                else
                {
                    // Other platforms get a null target under the same name, so a config naming an
                    // EventLog target still loads there.
                    Target.Register<NullLogTarget>("EventLog");
                }

                if (!TryGetConfigPath(environmentName, File.Exists, out var config))
                {
                    // Someone probably forgot to add the (Server).exe.nlog file as an <Content> element in the csproj
                    throw new Exception("Cannot find NLog configuration.");
                }

                LogManager.LoadConfiguration(config);

                // Initialize the NLogAppender, so that legacy log messages will be delivered to NLog
                Octopus.Shared.Diagnostics.Log.AddAppender(new NLogAppender());

                AssertLoggingConfigurationIsCorrect();
            }
        }

        public static void TearDown()
        {
            LogManager.Flush();
            LogManager.Shutdown();
        }

        /// <summary>
        /// Returns the first existing config file beside the assembly, most specific first: for
        /// "Test" it tries Test.exe.user.nlog, Test.exe.nlog, exe.user.nlog, then exe.nlog.
        /// </summary>
        internal static bool TryGetConfigPath(string? environmentName,
                                              Func<string, bool> fileExists,
                                              [NotNullWhen(true)] out string? config)
        {
            var assemblyLocation = typeof(LogBootstrapperNLog).Assembly.Location;

            // If we have an environment name provided by the parent process,
            // see if there is a config file for this environment, and use that instead
            // We then check exe.nlog as fallback (for all the other versions of Octopus)
            var configExtensions = string.IsNullOrWhiteSpace(environmentName)
                ? new[]
                {
                    "exe.user.nlog",
                    "exe.nlog"
                }
                : new[]
                {
                    $"{environmentName}.exe.user.nlog",
                    $"{environmentName}.exe.nlog",
                    "exe.user.nlog",
                    "exe.nlog"
                };

            // Path.ChangeExtension swaps the assembly's extension, so Server.dll becomes
            // Server.exe.nlog. The file check is a parameter so tests can fake it.
            config = configExtensions.Select(ext => Path.ChangeExtension(assemblyLocation, ext))
                                     .FirstOrDefault(fileExists);
            return config != null;
        }

        static void AssertLoggingConfigurationIsCorrect()
        {
            new LoggingConfigurationValidator().AssertConfigurationIsCorrect();
        }
    }
}
