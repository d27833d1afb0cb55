/*
 * Runs every relational store initializer at startup in a fixed order, resolving each from the
 * Autofac lifetime scope and wrapping it in its own startup tracing activity. The collation,
 * master key, schema upgrade and downgrade checks finish before anything else, so later
 * initializers run against the upgraded schema. The certificate and SQL pool size initializers run
 * on the thread pool alongside the rest and are awaited only at the end, after all sequential
 * steps.
 */
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Features.Configuration.OpenTelemetry;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry;
using Octopus.Core.Initialization.BuiltIn;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics.OpenTelemetry;

namespace Octopus.Core.Initialization
{
    public class StoreInitializer : IStoreInitializer
    {
        private readonly IRawRelationalStore store;
        private readonly ILifetimeScope lifetimeScope;

        public StoreInitializer(IRawRelationalStore store, ILifetimeScope lifetimeScope)
        {
            this.store = store;
            this.lifetimeScope = lifetimeScope;
        }

        public async Task Initialize(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Startup.StartActivity("StoreInitializer.Initialize");

            // Captures store and cancellationToken and resolves T from the lifetime scope on each
            // call. The child activity ends when that initializer's task completes, so each trace
            // span covers exactly one initializer.
            async ValueTask Initializer<T>() where T : IInitializeRelationalStore
            {
                using var activity = ActivitySources.Startup.StartActivity($"Initializer: {typeof(T).Name}");
                await lifetimeScope.Resolve<T>().Initialize(store, cancellationToken);
            }

            await Initializer<EnsureDatabaseUsesCaseInsensitiveCollationInitializer>();
            await Initializer<EnsureMasterKeyIsConfiguredInitializer>();
            await Initializer<DatabaseUpgradeInitializer>();
            await Initializer<ThrowIfCalvaDorHasBeenDowngraded>();

            // If the token is already cancelled, Task.Run does not start the delegate and the task
            // ends cancelled, which surfaces at the final awaits.
            var certificateInitializerTask = Task.Run(async () => await Initializer<OctopusCertificateInitializer>(), cancellationToken);
            var checkSqlMaxPoolInitializerTask = Task.Run(async () => await Initializer<CheckSqlMaxPoolSizeBigEnoughForTaskLimitInitializer>(), cancellationToken);

            await Initializer<MaintenanceModeInitializer>();
            await Initializer<BuiltInTeamInitializer>();

            // The applier is optional; when it is not registered, applying the trace export
            // configuration is skipped.
            var openTelemetryConfigurationApplier = lifetimeScope.ResolveOptional<OpenTelemetryTraceFileExportConfigurationApplier>();
            if (openTelemetryConfigurationApplier != null)
            {
                await openTelemetryConfigurationApplier.TryApplyLatestConfig(cancellationToken);
            }

            //Everything else
            await Initializer<UpgradeAvailabilityInitializer>();
            await Initializer<UpgradeConfigurationInitializer>();

            await Initializer<ScheduleConfigurationInitializer>();
            await Initializer<SmtpConfigurationInitializer>();
            await Initializer<FeaturesConfigurationInitializer>();

            await Initializer<LetsEncryptConfigurationInitializer>();
            await Initializer<ServerConfigurationInitializer>();

            await Initializer<ServerTaskRetentionConfigurationInitializer>();
            await Initializer<PerformanceConfigurationInitializer>();
            await Initializer<ExternalUserInitializer>();
            await Initializer<ConfigurationInitializer>();

            await Initializer<CalvaDorInstallationHistoryInitializer>();
            await Initializer<WorkerInitializer>();

            await Initializer<TelemetryConfigurationInitializer>();
            await Initializer<EventRetentionConfigurationInitializer>();
            await Initializer<ArchiveLimitConfigurationInitializer>();
            
            await Initializer<BehaviouralTelemetryConfigurationInitializer>();
            await Initializer<AuditStreamConfigurationInitializer>();
            await Initializer<RetentionPoliciesConfigurationInitalizer>();

            await Initializer<SigningKeyConfigurationInitializer>();
            await Initializer<GitHubAppConfigurationInitializer>();

            await Initializer<MachinesConfigurationInitializer>();

            // An exception from either background initializer is raised here, only once every
            // sequential step has succeeded.
            await certificateInitializerTask;
            await checkSqlMaxPoolInitializerTask;
        }
    }
}
