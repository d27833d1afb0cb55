/*
 * Starts the server process itself. The constructor registers a required web server option, an
 * optional service mode, and a custom extension option whose value is ignored. Start runs the base
 * start and logs version, instance and database details. It then sets home and proxy values as
 * process environment variables, initializes feature toggles, and tests the built-in worker on
 * Windows. Finally it begins building the Entity Framework model on a background task and starts
 * the engine in the chosen service mode. Stop stops the base command and then the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Initialization;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Properties;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.FeatureToggles;
using CalvaDor.Diagnostics;
using CalvaDor.Extensibility.HostServices.Web;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Commands
{
    public class RunCommand : AbstractStandardCommand
    {
        /// <summary>
        /// Only read at startup to warn when it is missing or invalid. Nothing here applies its
        /// value.
        /// </summary>
        const string HalibutLogLevelEnvironmentVariable = "OCTOPUS__Logging__Context__Halibut__LogEventLevel";

        readonly ILogFileOnlyLogger logFileOnlyLogger;
        readonly Lazy<IFeatureToggleInitialization> featureToggleInitialization;
        readonly IEnumerable<InstanceFeatureToggle> featureToggles;
        readonly IDbContextFactory<OctopusDbContext> dbContextFactory;
        readonly Lazy<ICalvaDorEngine> engine;
        readonly Lazy<IProxyConfiguration> proxyConfiguration;
        readonly Lazy<IHomeConfiguration> homeConfiguration;
        readonly IApplicationInstanceSelector selector;
        readonly Lazy<IBuiltInWorkerConfiguration> builtInWorkerConfiguration;
        readonly Lazy<ISqlDatabaseConnectionStringConfiguration> databaseConfiguration;
        readonly IOctopusFileSystem octopusFileSystem;

        /// <summary>
        /// Stays Unknown when --service-mode is not supplied, and is handed to the engine that way.
        /// </summary>
        ServiceMode serviceMode = ServiceMode.Unknown;

        public RunCommand(
            IApplicationInstanceSelector selector,
            ILogger logger,
            Lazy<ICalvaDorEngine> engine,
            Lazy<IProxyConfiguration> proxyConfiguration,
            Lazy<IHomeConfiguration> homeConfiguration,
            Lazy<IBuiltInWorkerConfiguration> builtInWorkerConfiguration,
            Lazy<ISqlDatabaseConnectionStringConfiguration> databaseConfiguration,
            IOctopusFileSystem octopusFileSystem,
            ILogFileOnlyLogger logFileOnlyLogger,
            Lazy<IFeatureToggleInitialization> featureToggleInitialization,
            IEnumerable<InstanceFeatureToggle> featureToggles,
            ServerRuntimeNetworkInformation serverRuntimeNetworkInformation,
            IDbContextFactory<OctopusDbContext> dbContextFactory)
            : base(selector, logger, logFileOnlyLogger)
        {
            this.selector = selector;
            this.builtInWorkerConfiguration = builtInWorkerConfiguration;
            this.databaseConfiguration = databaseConfiguration;
            this.octopusFileSystem = octopusFileSystem;
            this.engine = engine;
            this.proxyConfiguration = proxyConfiguration;
            this.homeConfiguration = homeConfiguration;
            this.logFileOnlyLogger = logFileOnlyLogger;
            this.featureToggleInitialization = featureToggleInitialization;
            this.featureToggles = featureToggles;
            this.dbContextFactory = dbContextFactory;

            //this filters it so it will be ignored
            Options.Add("customextension=", "File path of a custom extension to load", _ => { });
            Options.AddSkipDatabaseCompatabilityCheck();
            Options.AddSkipDatabaseSchemaUpgradeCheck();

            // The help text lists every WebServer value. The parsed value overrides the web server
            // held by the shared network information.
            Options.Add("webServer=", $"Web server to use when running Octopus ({string.Join(", ", Enum.GetValues<WebServer>())})",
                v =>
                {
                    var webServer = v.ToEnum<WebServer>();
                    Logger.Information("Web server: {WebServer}", webServer);
                    serverRuntimeNetworkInformation.SetOverrideWebServer(webServer);
                }, required: true, handlesHelp: true);

            Options.Add("service-mode=", $"Service mode ({string.Join(", ", Enum.GetNames<ServiceMode>())})", v =>
            {
                // Parsing ignores case and, as with any Enum.TryParse, also accepts numeric
                // strings. An unrecognised value throws an ArgumentException that lists the valid
                // names.
                if (Enum.TryParse<ServiceMode>(v, true, out var parsedMode))
                {
                    serviceMode = parsedMode;
                    Logger.Information("Running in {ServiceMode} mode", serviceMode);
                }
                else
                {
                    throw new ArgumentException($"Invalid service mode '{v}'. Valid values are: {string.Join(", ", Enum.GetNames<ServiceMode>())}");
                }
            }, required: false);

            // The console switch is registered alongside the other options, so it is parsed with
            // them.
            ConsoleHost.AddConsoleSwitch(Options);
        }

        public override bool CanRunAsService => true;

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            // This order is the startup sequence. The engine is resolved and started only after
            // logging, environment variables, feature toggles and the Windows worker test are
            // done.
            await base.Start(commandRuntime, cancellationToken);

            LogStartupInfo();
            SetEnvironmentVariables();

            featureToggleInitialization.Value.Initialize();

            // The worker test is Windows-only, matching the SupportedOSPlatform attribute on
            // TestBuiltInWorkerConfig. A failure there throws and stops startup before the engine
            // is resolved.
            if (OperatingSystem.IsWindows())
            {
                TestBuiltInWorkerConfig();
            }

            //Pre-compile the EF model in the background.
            _ = Task.Run(() => dbContextFactory.CreateDbContext().Model, cancellationToken);

            // Resolving through Resolve records the engine's construction inside a startup
            // activity.
            await Resolve(engine).Start(serviceMode, cancellationToken);
        }

        /// <summary>
        /// Wraps the first Value access, and so the dependency's construction, in a startup
        /// activity named after the type. For example, T = ICalvaDorEngine gives "Resolving
        /// ICalvaDorEngine".
        /// </summary>
        static T Resolve<T>(Lazy<T> lazyDependency)
        {
            using (ActivitySources.Startup.StartActivity("Resolving " + typeof(T).Name))
            {
                return lazyDependency.Value;
            }
        }

        /// <summary>
        /// Because this is true, ProvisionCommand refuses to run this command as one of its
        /// sub-commands.
        /// </summary>
        public override bool ShouldWaitForUserToExit => true;

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        void TestBuiltInWorkerConfig()
        {
            Logger.Information("Testing the built-in worker configuration.");
            string log;
            // On success the test log is written at verbose level only when it is non-empty. On
            // failure the whole log is appended to the exception message.
            if (BuiltInWorkerCommand.TestConfiguration(builtInWorkerConfiguration.Value, Logger, out log))
            {
                Logger.Information("Built-in worker: SUCCESS");
                if (!string.IsNullOrEmpty(log))
                    Logger.Verbose("{BuiltInWorkerTestLog}", log);
            }
            else
            {
                throw new ControlledFailureException("The built-in worker failed to launch properly which would cause certain deployments to fail. This can happen for a number of reasons - please check these detailed test logs for hints on what is going wrong." + Environment.NewLine + Environment.NewLine + log);
            }
        }

        /// <summary>
        /// These are process-wide variables, so later code in this process and child processes that
        /// inherit the environment can read them. The port and default-proxy flag are turned into
        /// text with ToString.
        /// </summary>
        private void SetEnvironmentVariables()
        {
            var exe = typeof(RunCommand).Assembly.FullLocalPath();
            Environment.SetEnvironmentVariable("AgentProgramDirectoryPath", Path.GetDirectoryName(exe));
            Environment.SetEnvironmentVariable("TentacleHome", homeConfiguration.Value.HomeDirectory);

            //These are mostly used by Halibut
            Environment.SetEnvironmentVariable("TentacleProxyUsername", proxyConfiguration.Value.CustomProxyUsername);
            Environment.SetEnvironmentVariable("TentacleProxyPassword", proxyConfiguration.Value.CustomProxyPassword);
            Environment.SetEnvironmentVariable("TentacleProxyHost", proxyConfiguration.Value.CustomProxyHost);
            Environment.SetEnvironmentVariable("TentacleProxyPort", proxyConfiguration.Value.CustomProxyPort.ToString());
            Environment.SetEnvironmentVariable("TentacleUseDefaultProxy", proxyConfiguration.Value.UseDefaultProxy.ToString());
        }

        void LogStartupInfo()
        {
            var exe = typeof(RunCommand).Assembly.FullLocalPath();
            // Only the extension is lowercased. For example, "CalvaDor.EXE" is logged as
            // "CalvaDor.exe".
            var name = Path.GetFileNameWithoutExtension(exe) + Path.GetExtension(exe).ToLower();
            Logger.Information("{Executable} version {Version} ({InformationalVersion})", name, OctopusApplication.Version, OctopusApplication.InformationalVersion);

            StartupFileLogger.EnsureExpectedFilesExistInOctopusDirectory(exe, homeConfiguration.Value.HomeDirectory, octopusFileSystem, Logger, logFileOnlyLogger);

            // Instance details are logged only when an instance can be loaded. The connection
            // string is masked before it is written.
            if (selector.CanLoadCurrentInstance())
            {
                var instanceName = selector.Current.InstanceName;
                // A blank or whitespace instance name is shown as "Default".
                Logger.Information("Using instance {InstanceName}", string.IsNullOrWhiteSpace(instanceName) ? "Default" : instanceName);
                Logger.Information("Using database {DatabaseConnectionString}", databaseConfiguration.Value.ExternalDatabaseConnectionString.ToMaskedConnectionString());
            }

            // The value is only checked here. A missing value and an unparseable one each log a
            // warning, and startup continues either way.
            var halibutLogEnvVarContent = Environment.GetEnvironmentVariable(HalibutLogLevelEnvironmentVariable);

            if (string.IsNullOrEmpty(halibutLogEnvVarContent))
            {
                Logger.Warning("The environment variable {HalibutLogLevelEnvironmentVariable} is not set. Halibut logs will not be written to CalvaDor", HalibutLogLevelEnvironmentVariable);
            }
            else
            {
                // Enum.TryParse ignores case here, so "debug" is accepted.
                if (!Enum.TryParse(halibutLogEnvVarContent, true, out Serilog.Events.LogEventLevel level))
                    Logger.Warning("The environment variable {HalibutLogLevelEnvironmentVariable} value is not valid. Possible values: Verbose, Debug, Information, Warning, Error, and Fatal", HalibutLogLevelEnvironmentVariable);
            }
        }

        void LogEnabledFeatureToggles()
        {
            var featureToggleNames = featureToggles
                .Where(ft => ft.IsEnabled)
                .Select(ft => ft.Name);
            Logger.Information("Feature Toggles enabled: {EnabledFeatureToggles}", featureToggleNames);
        }

        /// <summary>
        /// Base stop runs before the engine stops. Reading engine.Value creates the engine if Start
        /// never resolved it.
        /// </summary>
        protected override void Stop()
        {
            base.Stop();
            engine.Value.Stop();
        }
    }
}
