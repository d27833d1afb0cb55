/*
 * Entry point of the migrator command-line tool. Main routes Serilog into NLog, attaches type
 * converters to every TinyType, runs the program with the arguments and returns Item1 of the
 * result as the exit code. LogBootstrapper.Teardown is passed to Run and called again once Run
 * returns. RegisterApplicationServices fills the Autofac container in this order: configuration
 * modules, infrastructure, persistence, feature modules, mediator, telemetry, integration assembly
 * modules, HTTP and command-line identity services, and finally the named commands a user can
 * invoke.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Configuration;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.Time;
using Octopus.Core.Model;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Threading;
using Octopus.Core.Threading.Pessimistic;
using Octopus.Core.Certificates;
using Octopus.Core.Features.CloudTemplates;
using Octopus.Core.Features.Dashboard;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Startup;
using Octopus.Core.Validation;
using Octopus.FeatureToggles;
using Octopus.Migrator.Cli.Commands;
using Octopus.Migrator.Cli.Orchestration.Logging;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.EnvironmentVariableMappings;
using Octopus.Shared.Startup;
using Octopus.Shared.Time;
using Octopus.Shared.Util;
using Octopus.Core.Persistence.Slugs.Providers;
using Octopus.Core.Auditing;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Http;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using Octopus.Core.AutomationContexts;
using Octopus.Core.Features.AuditStream;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry;
using Octopus.Core.Security;
using Octopus.Core.Startup;
using Octopus.Core.Properties;
using Octopus.Core.Repositories;
using Octopus.TinyTypes;

namespace Octopus.Migrator.Cli
{
    /// <summary>
    /// The base class receives the display name, version details and raw arguments through the
    /// constructor. This class supplies ApplicationName and the container registrations.
    /// </summary>
    class Program : CalvaDorProgram
    {
        protected override ApplicationName ApplicationName
        {
            // The same value is handed to StartupModule during registration.
            get { return ApplicationName.OctopusMigrator; }
        }

        public Program(string[] commandLineArguments)
            : base("CalvaDor: Migrator",
                   OctopusApplication.VersionString,
                   OctopusApplication.InformationalVersion,
                   OctopusApplication.EnvironmentInformation,
                   commandLineArguments)
        {
            // Runs once per Program instance, before Main calls Run.
            ExceptionKnowledgeBaseInitializer.Initialize();
        }

        static async Task<int> Main(string[] args)
        {
            // Must run before anything logs, so that Log.Logger already points at NLogSink when
            // the container's ILogger registrations read it.
            LogBootstrapper.Bootstrap();
            // Runs before the container is built and a command runs, so TypeDescriptor lookups on
            // TinyType values find their converter from the first use.
            RegisterTinyTypeConverters();
            var result = await new Program(args).Run(LogBootstrapper.Teardown);
            LogBootstrapper.Teardown();
            // Item1 of Run's tuple result becomes the process exit code.
            return result.Item1;
        }

        /// <summary>
        /// Attaches TinyTypeConverter&lt;T&gt; to each scanned Octopus type that IsClosedTypeOf
        /// reports as a closed TinyType&lt;&gt;. For example, a type SomeId deriving from
        /// TinyType&lt;string&gt; gets TinyTypeConverter&lt;SomeId&gt;, because MakeGenericType
        /// uses the type itself rather than TinyType's argument.
        /// </summary>
        internal static void RegisterTinyTypeConverters()
        {
            AppDomainScanner.OctopusTypes.Where(t => t.IsClosedTypeOf(typeof(TinyType<>)))
                .Do(t =>
                {
                    var converterForTinyType = typeof(Octopus.Core.Converters.TinyTypeConverter<>).MakeGenericType(t);
                    TypeDescriptor.AddAttributes(t, new TypeConverterAttribute(converterForTinyType));
                })
                .Done();
        }

        /// <summary>
        /// In Autofac the last registration of a service becomes its default. A module registered
        /// later here overrides a plain registration of the same service made earlier.
        /// </summary>
        protected override void RegisterApplicationServices(ContainerBuilder builder, StartUpInstanceRequest startupRequest)
        {
            //Configuration registrations need to happen first so that they are available to all modules.
            builder.RegisterModule<ConfigurationModule>();
            builder.RegisterModule(new StartupModule(ApplicationName, startupRequest));
            builder.RegisterModule<ServerConfigurationModule>();

            //NOTE: As per current CalvaDor. 
            //Other infrastructure concerns
            builder.RegisterModule<LoggingModule>();
            builder.RegisterModule<RawSqlQueryExecutorModule>();
            builder.RegisterModule<OctopusFileSystemModule>();
            builder.RegisterModule<CertificatesModule>();
            builder.RegisterModule<TimeModule>();
            builder.RegisterModule<NodaTimeModule>();
            builder.RegisterModule<ConfigurationStoreModule>();
            builder.RegisterModule<PessimisticConcurrencyModule>();
            builder.RegisterModule<ModellingDomainModule>();
            builder.RegisterModule<ServerExtensibilityStoreModule>();
            builder.RegisterModule<ServerTasksModule>();

            // // One for database persistence, one for git persistence and one as a facade that depending on settings resolves to one of the those.
            builder.RegisterModule<RelationalStoreModule>();
            builder.RegisterModule<DatabasePersistenceModule>();
            builder.RegisterModule<GitPersistenceModule>();
            builder.RegisterModule<DocumentStoresModule>();
            builder.RegisterModule<EntityFrameworkModule>();

            builder.RegisterModule<DeletionVetoCheckModule>();

            // //Feature modules
            builder.RegisterModule<LicensingModule>();
            builder.RegisterModule<TenantsModule>();
            builder.RegisterModule<DashboardModule>();
            builder.RegisterModule<ProjectsModule>();
            builder.RegisterModule<CloudTemplatesModule>();
            builder.RegisterModule<MigratorModule>();
            builder.RegisterModule<FluentValidationModule>();
            builder.RegisterModule<AuditingModule>();
            builder.RegisterModule(new FeatureTogglesModule(AppDomainScanner.NonAbstractOctopusTypes));
            builder.RegisterModule<DeprecationsModule>();

            //NOTE: As per current CalvaDor.
            builder.RegisterModule<CommandModule>();

            // // NOTE: As per current CalvaDor.
            // // Other features
            builder.RegisterModule<AuditStreamModule>();

            // A single MigratorMediator per lifetime scope serves every IMediator request in that
            // scope.
            builder.RegisterType<MigratorMediator>().As<IMediator>().InstancePerLifetimeScope();
            builder.RegisterModule<BehaviouralTelemetryModule>();
            // Registered after BehaviouralTelemetryModule, so for any service that both register
            // plainly, this module's registration is the default.
            builder.RegisterModule<MigratorTelemetryModule>();

            builder.RegisterModule<SashimiModule>();

            // Loads every Autofac module found in the integration assemblies.
            builder.RegisterAssemblyModules(IntegrationAssemblies.Assemblies.ToArray());

            // Note: We need to set this so that Cloud Backups and Restores can configure the settings for the db connection
            builder.RegisterType<HttpClientProxyConfiguration>().InstancePerRootLifetimeScope();
            // Both the proxy configuration and the client factory are single root-scope instances,
            // so all consumers share them.
            builder.RegisterType<OctopusHttpClientFactory>().As<IOctopusHttpClientFactory>().InstancePerRootLifetimeScope();
            
            // Command-line runs get one automation context and one principal provider for the
            // whole root scope.
            builder.RegisterType<CommandLineAutomationContext>().As<IAutomationContext>().InstancePerRootLifetimeScope();
            builder.RegisterType<CommandLineOctopusPrincipalProvider>().As<IOctopusPrincipalProvider>().InstancePerRootLifetimeScope();

            // Each call binds a command class to the name typed on the command line, along with
            // its help text. The space-* commands come from Octopus.Migrator.Commands rather than
            // Octopus.Migrator.Cli.Commands.
            builder.RegisterCommand<VersionCommand>("version", "Shows the version information for this release of the Octopus Migrator");
            builder.RegisterCommand<MigrateCommand>("migrate", "Imports data from an Octopus 2.6 backup");
            builder.RegisterCommand<ImportFilesCommand>("import", "Imports data from an Octopus 3.0+ export directory");
            builder.RegisterCommand<ExportCommand>("export", "Exports all configuration data to a directory");
            builder.RegisterCommand<PartialExportCommand>("partial-export", "Exports configuration data to a directory filtered by projects");
            builder.RegisterCommand<Octopus.Migrator.Commands.SpaceImportFilesCommand>("space-import", "Imports data from an Octopus Space export directory");
            builder.RegisterCommand<Octopus.Migrator.Commands.SpaceExportCommand>("space-export", "Exports all Octopus Space configuration data to a directory");
            builder.RegisterCommand<Octopus.Migrator.Commands.SpacePartialExportCommand>("space-partial-export", "Exports Octopus Space configuration data to a directory filtered by projects");
        }
    }
}
