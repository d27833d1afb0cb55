/*
 * Starts the server process. Main hooks SIGTERM and SIGHUP so either one exits with code 0, then
 * sets up logging and, in development, loads env files. It starts the telemetry pipelines, builds
 * a Program and awaits its Run, returning the exit code Run reports. The constructor tunes the
 * thread pool, deletes two stale extension DLLs and sends NServiceBus logging to the program's
 * Serilog logger. The RegisterApplicationServices override fills the Autofac container with
 * modules, HTTP client factories, automation context, action definitions and the command-line
 * commands. Main decides once whether the first argument is "run", and that flag reaches
 * registration through the constructor, where it picks several services and their scopes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using DotNetEnv;
using Octopus.AI;
using Octopus.Configuration;
using Octopus.Configuration.Util;
using Octopus.Core;
using Octopus.Core.AutomationContexts;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using CalvaDor.Commands;
using CalvaDor.Commands.MasterKeyCommands;
using CalvaDor.Configuration;
using Octopus.Core.Http;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.MessageBus.ServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Orca;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Properties;
using Octopus.Core.Security;
using Octopus.Core.Startup;
using Octopus.Diagnostics;
using Octopus.FeatureToggles;
using CalvaDor.AI;
using CalvaDor.Caching;
using CalvaDor.Communications;
using CalvaDor.CompliancePolicies;
using CalvaDor.DynamicExtensions;
using CalvaDor.Experiences;
using CalvaDor.Extensibility;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.ExecutionsV2;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionEndpoints;
using CalvaDor.Infrastructure;
using CalvaDor.Infrastructure.Logging;
using CalvaDor.Infrastructure.MessageBus;
using CalvaDor.Infrastructure.OpenTelemetry;
using CalvaDor.Infrastructure.Orchestration.UnitsOfWork;
using CalvaDor.Infrastructure.ServiceBus;
using CalvaDor.Orchestration;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Orchestration.PipelineSelector;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Workers;
using CalvaDor.Web;
using CalvaDor.Web.Controllers.LegacyExtensibility;
using CalvaDor.Web.Infrastructure.Binders;
using CalvaDor.Web.Infrastructure.RateLimiting;
using CalvaDor.Web.Infrastructure.Spaces;
using CalvaDor.ScheduledJobs;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Startup;
using Octopus.Time;
using OpenFeature;
using Serilog;

namespace CalvaDor
{
    public class Program : CalvaDorProgram
    {
        /// <summary>
        /// Read once when the type is initialized and passed unchanged to the log bootstrapper;
        /// null when the variable is not set.
        /// </summary>
        static readonly string? EnvironmentName = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

        internal static async Task<int> Main(string[] args)
        {
            // The using statements below dispose both registrations when Main leaves that block,
            // which unregisters these handlers.
            var termSignalRegistration = PosixSignalRegistration.Create(
                PosixSignal.SIGTERM,
                _ =>
                {
                    // For long-running processes, explicitly calling `Environment.Exit(...)` within a
                    // POSIX signal handler is the recommended and expected way to gracefully exit.
                    // Returning from the handler instead will cause 'zombie' processes to occur which
                    // will ultimately keep the container alive after docker would like to destroy it.
                    // See:
                    //   * https://github.com/dotnet/runtime/issues/67453
                    Environment.Exit(0);
                });

            // This is called when the terminal is closed.
            var sigHupSignalRegistration =
                PosixSignalRegistration.Create(
                    PosixSignal.SIGHUP,
                    _ =>
                    {
                        // A closed terminal also ends the process with exit code 0, for the same
                        // zombie-process reason as SIGTERM above.
                        Environment.Exit(0);
                    });

            using (termSignalRegistration)
            using (sigHupSignalRegistration)
            {
                // Runs before env files are loaded, the telemetry pipelines start and the Program
                // constructor runs, and that constructor builds its logger from Log.Logger.
                LogBootstrapper.Bootstrap(EnvironmentName);

                if (OctopusApplication.IsInDevelopment)
                {
                    // Loaded before the feature toggle source and the telemetry pipelines are
                    // created, so variables from those files are already in the process
                    // environment at that point.
                    TryLoadGlobalEnvFiles();
                }

                // Only the first argument counts, matched without regard to case: "RUN x" gives
                // true, "service run" gives false, and empty args give null from FirstOrDefault,
                // which is not equal to true, so false.
                var isRunCommand = args.FirstOrDefault()?.Equals("run", StringComparison.OrdinalIgnoreCase) == true;

                var featureToggleSource = new EnvironmentInstanceFeatureToggleSource();
                // The pipeline is started for every command, not just "run". Its ForceSampleToggle
                // is handed to the Program and then registered in the container, so code resolved
                // from the container uses this same object.
                var otelPipeline = OpenTelemetryPipeline.Start(new ResilientExecutionsForceSampleFeatureToggle(featureToggleSource));
                // Trace file export is attempted only for the run command; for every other command
                // the field stays null and no export pipeline is registered.
                var traceFileExportOtelPipeline = isRunCommand
                    ? OpenTelemetryTraceFileExportPipeline.TryCreate(new OpenTelemetryTraceFileExportFeatureToggle())
                    : null;

                // This teardown is both handed to Run and called from the finally block below, so
                // logs are flushed and both pipelines disposed whether Run returns or throws.
                void CurrentDomainOnProcessExit()
                {
                    // Bump up the priority of logging. For reasons that are unknown,
                    // buffered log items are not getting written to disk
                    // after the CTRL+C event is raised.
                    // For details see:
                    // http://stackoverflow.com/questions/27508236/spin-down-logback-logging-in-clojure-app-running-under-lein
                    // http://serilog.net/#overview-flushing-closing
                    LogBootstrapper.Teardown();

                    otelPipeline.Dispose();
                    // DisposeAsync is blocked on synchronously because this teardown is a plain
                    // void method; the null check covers runs where no export pipeline was
                    // created.
                    traceFileExportOtelPipeline?.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }

                try
                {
                    var result =
                        await new Program(args, isRunCommand, otelPipeline.ForceSampleToggle, traceFileExportOtelPipeline)
                            .Run(CurrentDomainOnProcessExit);
                    // Only the exit code of Run's result becomes the process exit code.
                    return result.exitCode;
                }
                finally
                {
                    CurrentDomainOnProcessExit();
                }
            }
        }

        /// <summary>
        /// These three fields carry values decided in Main through to RegisterApplicationServices,
        /// which the base class drives after construction.
        /// </summary>
        readonly CachedOpenTelemetryForceSampleToggle forceSampleToggle;
        readonly OpenTelemetryTraceFileExportPipeline? openTelemetryTraceFileExportPipeline;
        readonly bool isRunCommandBeingExecuted;

        public Program(
            string[] commandLineArguments,
            bool isRunCommandBeingExecuted,
            CachedOpenTelemetryForceSampleToggle forceSampleToggle,
            OpenTelemetryTraceFileExportPipeline? openTelemetryTraceFileExportPipeline)
            : base("BraleLor: Server",
                   OctopusApplication.VersionString,
                   OctopusApplication.InformationalVersion,
                   OctopusApplication.EnvironmentInformation,
                   commandLineArguments,
                   Log.Logger.ForContext("SourceContext", typeof(Program).FullName, false))
        {
            this.isRunCommandBeingExecuted = isRunCommandBeingExecuted;
            this.forceSampleToggle = forceSampleToggle;
            this.openTelemetryTraceFileExportPipeline = openTelemetryTraceFileExportPipeline;
            // Thread pool limits are set here in the constructor, before any service is registered
            // or started.
            ConfigureThreadPool();

            CleanupOldExtensions();

            // Points NServiceBus's own logging at the same Serilog logger given to the base
            // constructor, so its messages carry this program's SourceContext.
            NServiceBus.Logging.LogManager.Use<NServiceBus.Serilog.SerilogFactory>().WithLogger(Logger);
            ExceptionKnowledgeBaseInitializer.Initialize();

            // Leaves the choice of TLS protocol versions for ServicePointManager-based connections
            // to the operating system instead of pinning a version.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        }

        protected override ApplicationName ApplicationName => ApplicationName.Server;

        /// <summary>
        /// Extension load messages go to the console only when the base class allows it and the
        /// command is "run"; other commands keep them off the console.
        /// </summary>
        protected override bool LogExtensionLoadToConsole => base.LogExtensionLoadToConsole && isRunCommandBeingExecuted;

        /// <summary>
        /// Worker and completion port threads are handled the same way: minimums come from
        /// application settings, maximums from settings or, when unset, the pool's current
        /// maximums.
        /// </summary>
        internal static void ConfigureThreadPool()
        {
            // The way .net core works by default is that we would create a new thread every 500ms.
            // To avoid slow thread growth, we will increase the 'MinThreads'.

            var min = OctopusApplication.ThreadPoolMinimumWorkerThreads;
            var portMin = OctopusApplication.ThreadPoolMinimumCompletionPortThreads;
            ThreadPool.GetMaxThreads(out var max, out var portMax);

            // A null setting keeps the value ThreadPool.GetMaxThreads just reported.
            max = OctopusApplication.ThreadPoolMaximumWorkerThreads ?? max;
            portMax = OctopusApplication.ThreadPoolMaximumCompletionPortThreads ?? portMax;

            // ensure the max is never below min. 
            max = Math.Max(min, max);
            // For example, a configured minimum of 200 with a configured maximum of 100 becomes a
            // maximum of 200, so the pool is never asked for a max below its min.
            portMax = Math.Max(portMin, portMax);

            // Apply twice
            for (int i = 0; i < 2; ++i)
            {
                // SetMinThreads fails when the new minimum is above the current maximum, and
                // SetMaxThreads fails when the new maximum is below the current minimum. With
                // current max 1000 and new min 2000, the first SetMinThreads fails, SetMaxThreads
                // raises the max, and the second pass sets the min. The return values are ignored.
                ThreadPool.SetMinThreads(min, portMin);
                ThreadPool.SetMaxThreads(max, portMax);
            }
        }

        /// <summary>
        /// Looks in the BuiltInExtensions folder next to the executing assembly. Each file is
        /// deleted only if it exists, so a missing file is not an error, but if File.Delete throws,
        /// for example on a locked file, the exception leaves the constructor.
        /// </summary>
        static void CleanupOldExtensions()
        {
            // Clean up old OpenID Connect extensions.
            var thisDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            var extension = Path.Combine(
                thisDirectory,
                "BuiltInExtensions",
                "Octopus.Node.Extensibility.Authentication.OpenIDConnect.dll");
            if (File.Exists(extension))
            {
                File.Delete(extension);
            }

            extension = Path.Combine(
                thisDirectory,
                "BuiltInExtensions",
                "CalvaDor.Extensibility.Authentication.OpenIDConnect.dll");
            if (File.Exists(extension))
            {
                File.Delete(extension);
            }
        }

        static void TryLoadGlobalEnvFiles()
        {
            // Uses DotNetEnv to load every global env file path into the process environment
            // variables; called only in development.
            Env.LoadMulti(DevelopmentPaths.GetGlobalEnvFilePaths());
        }

        protected override void RegisterApplicationServices(ContainerBuilder builder, StartUpInstanceRequest startupRequest)
        {
            // Forwards the instance's stored values to the static overload, so the registration
            // logic depends on no state beyond its parameters.
            RegisterApplicationServices(builder,
                                        startupRequest,
                                        forceSampleToggle,
                                        openTelemetryTraceFileExportPipeline,
                                        this.ApplicationName,
                                        isRunCommandBeingExecuted);
        }

        public static void RegisterApplicationServices(
            ContainerBuilder builder,
            StartUpInstanceRequest startupRequest,
            CachedOpenTelemetryForceSampleToggle forceSampleToggle,
            OpenTelemetryTraceFileExportPipeline? openTelemetryTraceFileExportPipeline,
            ApplicationName applicationName,
            bool isRunCommandBeingExecuted)
        {
            // Autofac instrumentation is on only when the variable is exactly "true"; "True" or
            // "1" leave it off, because the comparison is ordinal and case-sensitive.
            if (System.Environment
                      .GetEnvironmentVariable("OCTOPUS__OpenTelemetry__Traces__Autofac__Instrumentation__Enabled") ==
                "true")
            {
                builder.RegisterModule<AutofacInstrumentationModule>();
            }

            // InstancePerRootLifetimeScope gives one shared instance for the whole container. The
            // octopus.AutoActivate metadata is attached only to this registration.
            builder.RegisterType<StartInformation>()
                   .As<IStartInformation>()
                   .InstancePerRootLifetimeScope()
                   .WithMetadata("octopus.AutoActivate", true);
            
            builder.RegisterType<CalvaDorEngine>()
                   .As<ICalvaDorEngine>()
                   .InstancePerRootLifetimeScope();

            // Registers the exact object created in Main, so the telemetry pipeline and resolved
            // services share one toggle.
            builder.RegisterInstance(forceSampleToggle);

            // Registered only when an export pipeline exists, so
            // IOpenTelemetryTraceFileExportPipeline is present only for runs where TryCreate
            // returned one.
            if (openTelemetryTraceFileExportPipeline != null)
            {
                builder.RegisterInstance(openTelemetryTraceFileExportPipeline)
                       .As<IOpenTelemetryTraceFileExportPipeline>();
            }
            
            // AsSelf plus the interface lets callers resolve either the concrete type or
            // IServerRuntimeNetworkInformation, both from the same registration.
            builder.RegisterType<ServerRuntimeNetworkInformation>()
                   .AsSelf()
                   .As<IServerRuntimeNetworkInformation>()
                   .InstancePerRootLifetimeScope();

            // Modules register in this order. Where two registrations expose the same service,
            // Autofac resolves a single instance from the one registered last.
            builder.RegisterModule<CoreModule>();
            builder.RegisterModule<LifetimeScopeModule>();
            builder.RegisterModule(new StartupModule(applicationName, startupRequest));
            builder.RegisterModule<LoggingModule>();
            builder.RegisterModule<OpenTelemetryModule>();
            builder.RegisterModule<TasksModule>();
            builder.RegisterModule<CalvaDor.Communications.Packages.RunbookSnapshotCreation.RunbookSnapshotCreationModule>();
            builder.RegisterModule<PipelineSelectorModule>();
            builder.RegisterModule<ExecutorModule>();
            builder.RegisterModule<SpaceRoutingModule>();
            builder.RegisterModule<CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentModule>();
            builder.RegisterModule<CalvaDor.Orchestration.ServerTasks.AdHocScript.AdHocScriptModule>();
            builder.RegisterModule<CalvaDor.Orchestration.ServerTasks.HealthCheck.HealthCheckModule>();
            builder.RegisterModule<CalvaDor.Orchestration.ServerTasks.ArgoCDGatewayHealthCheck.ArgoCDGatewayHealthCheckModule>();
            builder.RegisterModule<Orchestration.ServerTasks.Deploy.Steps.ArgoCD.ArgoCDSyncModule>();
            builder.RegisterModule<TargetsModule>();
            builder.RegisterModule<ScheduledJobsModule>();
            builder.RegisterModule<ServerExtensibilityModule>();
            builder.RegisterModule<CachingModule>();
            builder.RegisterModule<OctopusWebModule>();
            builder.RegisterModule<MessageBusModule>();
            builder.RegisterModule<ServerCommunicationsModule>();
            builder.RegisterType<Orchestration.ServerTasks.ServerTaskFactory>()
                   .As<IServerTaskFactory>()
                   .InstancePerRootLifetimeScope();

            builder.RegisterModule<ModelBindingModule>();
            builder.RegisterModule<RateLimitingModule>();
            builder.RegisterModule<CommandModule>();
            builder.RegisterModule<Orchestration.ServerTasks.ExternalFeedTriggers.FeedTriggersModule>();
            builder.RegisterModule<CompliancePoliciesModule>();
            builder.RegisterModule<ServiceBusModule>();
            builder.RegisterModule<ExecutionsModule>();
            builder.RegisterModule<ExecutionsConfiguredEndpointModule>();
            builder.RegisterModule<AtMostOnceExecutionsConfiguredEndpointModule>();
            builder.RegisterModule<LongRunningNetworkBoundAtMostOnceConfiguredEndpointModule>();
            builder.RegisterModule<LowDbUsageExecutionsConfiguredEndpointModule>();
            builder.RegisterModule<MessageBusServiceBusModule>();

            // Built through a lambda so the run flag captured here goes into its constructor; only
            // the run command reports the service bus as active.
            builder.Register(_ => new ServiceBusIsActive(isRunCommandBeingExecuted))
                   .AsSelf()
                   .InstancePerRootLifetimeScope();
            
            // For the run command, each lifetime scope gets its own system automation context and
            // principal provider; command-line tools use one root-scoped instance of each for the
            // whole process.
            if (isRunCommandBeingExecuted)
            {
                builder.RegisterType<SystemAutomationContext>()
                       .As<IAutomationContext>()
                       .InstancePerLifetimeScope();

                builder.RegisterType<SystemOctopusPrincipalProvider>()
                       .As<IOctopusPrincipalProvider>()
                       .InstancePerLifetimeScope();
            }
            else
            {
                builder.RegisterType<CommandLineAutomationContext>()
                       .As<IAutomationContext>()
                       .InstancePerRootLifetimeScope();

                builder.RegisterType<CommandLineOctopusPrincipalProvider>()
                       .As<IOctopusPrincipalProvider>()
                       .InstancePerRootLifetimeScope();
            }

            // Registered as its concrete type only, with one shared root-scoped instance.
            builder.RegisterType<HttpClientProxyConfiguration>()
                   .InstancePerRootLifetimeScope();
            builder.RegisterType<OctopusHttpClientFactory>()
                   .As<IOctopusHttpClientFactory>()
                   .InstancePerRootLifetimeScope();
            builder.RegisterType<OctopusHttpFileDownloadClientFactory>()
                   .AsSelf()
                   .InstancePerRootLifetimeScope();

            // The toggle is read once while the container is built, so changing it later does not
            // switch which proxy factories are registered. When it is off, the plain client and
            // download factories also serve the proxy interfaces.
            if (new UseOrcaProxyFeatureToggle().IsEnabled)
            {
                builder.RegisterType<OrcaProxyHttpClientFactory>()
                       .As<IOctopusProxyHttpClientFactory>()
                       .InstancePerRootLifetimeScope();
                builder.RegisterType<OrcaProxyHttpFileDownloadClientFactory>()
                       .As<IOctopusProxyHttpFileDownloadClientFactory>()
                       .InstancePerRootLifetimeScope();
            }
            else
            {
                builder.RegisterType<OctopusHttpClientFactory>()
                       .As<IOctopusProxyHttpClientFactory>()
                       .InstancePerRootLifetimeScope();
                builder.RegisterType<OctopusHttpFileDownloadClientFactory>()
                       .As<IOctopusProxyHttpFileDownloadClientFactory>()
                       .InstancePerRootLifetimeScope();
            }

            // With no lifetime given, Autofac's default applies and each resolve creates a new
            // detector.
            builder.RegisterType<LetsEncryptWebListenPrefixModificationDetector>()
                   .As<ILetsEncryptWebListenPrefixModificationDetector>();

            builder.RegisterModule<ServerModule>();
            builder.RegisterModule<WorkersModule>();
            builder.RegisterModule<DynamicExtensionsModule>();
            builder.RegisterModule<ExperiencesModule>();
            builder.RegisterModule<CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers.FeedTriggersModule>();
            builder.RegisterModule<Octopus.Observability.ObservabilityModule>();
            builder.RegisterModule<Orchestration.ServerTasks.GitTriggers.GitTriggersModule>();
            builder.RegisterModule<AIModule>();
            builder.RegisterModule<AIServerModule>();

            // Scans every integration assembly and registers each Autofac module found in them,
            // ahead of the Sashimi module.
            builder.RegisterAssemblyModules(IntegrationAssemblies.Assemblies.ToArray());
            builder.RegisterModule<SashimiModule>();

            // Non-abstract types only, which also excludes interfaces, since those count as
            // abstract. If an assembly cannot load all its types, GetTypes throws and container
            // building stops.
            foreach (var actionType in IntegrationAssemblies.Assemblies.SelectMany(assembly => assembly.GetTypes()
                                                                                                       .Where(t => !t.IsAbstract && typeof(IActionHandler).IsAssignableFrom(t))))
            {
                // Each handler type closes the generic adapter, for example
                // DeploymentActionDefinitionAdapter<SomeHandler>. Resolving all
                // IDeploymentActionDefinition services then gives one new adapter per handler on
                // every request.
                builder.RegisterType(typeof(DeploymentActionDefinitionAdapter<>).MakeGenericType(actionType))
                       .As<IDeploymentActionDefinition>()
                       .InstancePerDependency();
            }
            
            // The command name given here is what the first argument is matched against; "run" is
            // also the name Main compares to set the run flag.
            builder.RegisterCommand<RunCommand>("run", "Starts the CalvaDor in debug mode", false, new[] { "" });

            // Each WithParameter supplies a constructor argument by parameter name, so
            // ServiceCommand receives these service name, description and assembly values instead
            // of resolving them from the container.
            builder.RegisterCommand<ServiceCommand>("service",
                                                    "Start, stop, install and configure the Octopus service")
                   .WithParameter("applicationName", ApplicationName.Server)
                   .WithParameter("serviceName", "BraleLor")
                   .WithParameter("serviceDescription", "BraleLor: Server and web portal")
                   .WithParameter("assemblyContainingService", typeof(Program).Assembly);

            // Like ServiceCommand, the watchdog and checkservices commands get the server
            // application name as a named constructor argument.
            builder.RegisterCommand<WatchdogCommand>("watchdog",
                                                     "Configure a scheduled task to monitor the Octopus service(s)")
                   .WithParameter("applicationName", ApplicationName.Server);

            builder.RegisterCommand<CheckServicesCommand>("checkservices",
                                                          "Checks the Octopus instances are running")
                   .WithParameter("applicationName", ApplicationName.Server);

            builder.RegisterCommand<ProxyConfigurationCommand>("proxy",
                                                               "Configure the HTTP proxy used by Octopus");

            builder.RegisterCommand<AdminCommand>("admin",
                                                  "Reset admin user passwords, re-enable them, and ensure they are in the admin group");

            // Registered with "licence" in its array argument alongside the name "license".
            builder.RegisterCommand<LicenseCommand>("license",
                                                    "Import a license key",
                                                    false,
                                                    new[] { "licence" });

            builder.RegisterCommand<CreateInstanceCommand>("create-instance",
                                                           "Registers a new instance of the Octopus service");

            builder.RegisterCommand<DeleteInstanceCommand>("delete-instance",
                                                           "Deletes an instance of the Octopus service");

            
            builder.RegisterCommand<DatabaseCommand>("database",
                                                     "Create, drop or configure the Octopus database");

            // The master key commands (lost, rotate, set, and show further below) are registered
            // as separate top-level commands.
            builder.RegisterCommand<LostMasterKeyCommand>("lost-master-key",
                                                          "Get your CalvaDor working again after losing your Master Key");

            builder.RegisterCommand<RotateMasterKeyCommand>("rotate-master-key",
                                                            "Rotate the Master Key on your CalvaDor and re-encrypt all sensitive data");

            builder.RegisterCommand<SetMasterKeyCommand>("set-master-key",
                                                         "Set the Master Key on your CalvaDor after rotating the database");

            builder.RegisterCommand<ConfigureCommand>("configure",
                                                      "Configure this Octopus instance");

            builder.RegisterCommand<ImportCertificateCommand>("import-certificate",
                                                              "Replace the certificate that CalvaDor uses to authenticate itself with its Tentacles");

            builder.RegisterCommand<NewCertificateCommand>("new-certificate",
                                                           "Creates a new certificate that CalvaDor can use to authenticate itself with its Tentacles");

            builder.RegisterCommand<ExportCertificateCommand>("export-certificate",
                                                              "Exports the certificate that CalvaDor can use to authenticate itself with its Tentacles");

            builder.RegisterCommand<ShowMasterKeyCommand>("show-master-key",
                                                          "Print the server's Master Encryption Key, so that it can be backed up");

            builder.RegisterCommand<ShowThumbprintCommand>("show-thumbprint",
                                                           "Shows the squid and thumbprint of the server instance");

            // Receives the server application name as a named constructor argument.
            builder.RegisterCommand<ShowConfigurationCommand>("show-configuration",
                                                              "Outputs the server configuration")
                   .WithParameter("applicationName", ApplicationName.Server);

            builder.RegisterCommand<PathCommand>("path",
                                                 "Set the file paths that Octopus will use for storage");

            builder.RegisterCommand<ListInstancesCommand>("list-instances",
                                                          "Lists all installed Octopus instances");

            builder.RegisterCommand<VersionCommand>("version",
                                                    "Show the CalvaDor version information");

            builder.RegisterCommand<SslCertificateCommand>("ssl-certificate",
                                                           "Binds the SSL/TLS certificate used by the portal to the specified address/port.");

            builder.RegisterCommand<BuiltInWorkerCommand>("builtin-worker",
                                                          "Configure the built-in worker used to run deployment actions and scripts on the CalvaDor.");

            builder.RegisterCommand<NodeCommand>("node",
                                                 "Configure settings related to this CalvaDor node");
            
            builder.RegisterCommand<DatabaseUpgradeStatusCommand>("database-upgrade-status",
                                                                  "Outputs whether the referenced database requires an upgrade");

            // The only command in this list registered with its third argument set to true.
            builder.RegisterCommand<ProvisionCommand>("provision",
                                                      "Experimental: Runs multiple commands against an instance.",
                                                      true);

            // Extensibility controllers are registered last, after all modules and commands.
            builder.RegisterExtensibilityControllers();
        }
    }
}
