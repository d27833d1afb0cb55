/*
 * Assembles the core dependency-injection setup. CoreModule's Load registers 113 feature and
 * infrastructure Autofac modules, then registers a few services directly: mappers, scope and
 * transaction helpers, and no-op implementations of IAuthCache and IServerTaskRegistrations. Each
 * module adds its own registrations to the same builder, so this list, rather than any single
 * module, decides what the core container holds. NoopServerTaskRegistrations and NoopAuthCache
 * implement their interfaces with members that throw or do nothing, respectively.
 */
using System;
using Autofac;
using Octopus.Core.Authentication;
using Octopus.Core.BuildInformation;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Certificates;
using Octopus.Core.Configuration;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.AuditStream;
using Octopus.Core.Features.CloudTemplates;
using Octopus.Core.Features.CommunityActionTemplates;
using Octopus.Core.Features.CompliancePolicies;
using Octopus.Core.Features.DataMigrations;
using Octopus.Core.Features.DeploymentFreezes;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Features.Dashboard;
using Octopus.Core.Features.DashboardConfiguration;
using Octopus.Core.Features.EphemeralEnvironments;
using Octopus.Core.Features.Events;
using Octopus.Core.Features.Runbooks.CreateGitRunbooks;
using Octopus.Core.Features.RunbookSnapshots;
using Octopus.Core.Features.FeatureToggles;
using Octopus.Core.Features.Feeds;
using Octopus.Core.Features.Git;
using Octopus.Core.Features.GitHub;
using Octopus.Core.Features.IssueTrackers.GitHub;
using Octopus.Core.Features.Insights;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Onboarding;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.ProjectTriggers;
using Octopus.Core.Features.Packages;
using Octopus.Core.Features.Scim;
using Octopus.Core.Features.Lifecycles;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.FeatureTrial;
using Octopus.Core.Features.Retention;
using Octopus.Core.Features.Approvals;
using Octopus.Core.Features.MaintenanceOperations;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Progression;
using Octopus.Core.Features.RelatedDocuments;
using Octopus.Core.Features.Releases.CreateReleases;
using Octopus.Core.Features.ScheduledJobs;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Telemetry;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.UserOnboarding;
using Octopus.Core.Features.Variables;
using Octopus.Core.Features.Packages.PackageProcessing;
using Octopus.Core.Features.Packages.ReleaseCreation;
using Octopus.Core.Features.PlatformHub;
using Octopus.Core.Grpc;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.Authentication;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Infrastructure.BusinessProcesses;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.ExecutionContext;
using Octopus.Core.Infrastructure.FeatureToggles;
using Octopus.Core.Infrastructure.Mediator;
using Octopus.Core.Infrastructure.Persistence;
using Octopus.Core.Infrastructure.Persistence.Transactions;
using Octopus.Core.Infrastructure.ResolutionTracking;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Infrastructure.Spaces;
using Octopus.Core.Infrastructure.Time;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Configuration.Performance;
using Octopus.Core.Model.Events.Contributors;
using Octopus.Core.Model.Events.EventStoreCleaner;
using Octopus.Core.Model.Projects.DeploymentManifestCleaner;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.SupportRequests;
using Octopus.Core.Modules;
using Octopus.Core.Orchestration.Logging;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Git;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Repositories;
using Octopus.Core.Security;
using Octopus.Core.Serialization;
using Octopus.Core.Serialization.Ocl;
using Octopus.Core.Startup;
using Octopus.Core.StepPackages;
using Octopus.Core.Threading;
using Octopus.Core.Threading.Pessimistic;
using Octopus.Core.Util.WebClient;
using Octopus.Core.Validation;
using Octopus.FeatureToggles;
using CalvaDor.Permissions.ModelRestrictionMap;
using Octopus.Shared.Time;
using Octopus.Shared.Util;

namespace Octopus.Core
{
    /// <summary>
    /// Registering this one module is enough to pull in every module and direct registration listed
    /// in Load.
    /// </summary>
    public class CoreModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // The base Module.Load registers nothing itself; calling it first keeps any behaviour
            // a base class adds.
            base.Load(builder);

            // RegisterModule<T> creates each module through its parameterless constructor and
            // applies it to this builder. Where two modules register the same service, Autofac
            // makes the last registration the default, so changing the order below can change
            // which implementation callers receive.
            builder.RegisterModule<AuthenticationCoreModule>();
            builder.RegisterModule<ConfigurationModule>();
            builder.RegisterModule<CorrelationModule>();
            builder.RegisterModule<ExecutionContextModule>();
            builder.RegisterModule<ServerConfigurationModule>();
            // Features here resolves relative to the enclosing Octopus.Core namespace, so this
            // names Octopus.Core.Features.MasterKey.MasterKeyModule; the other partly qualified
            // module names below work the same way.
            builder.RegisterModule<Features.MasterKey.MasterKeyModule>();
            builder.RegisterModule<LegacySystemLogModule>();
            builder.RegisterModule<OctopusFileSystemModule>();
            builder.RegisterModule<Persistence.Database.RawSqlQueryExecutorModule>();
            builder.RegisterModule<WebClientModule>();
            builder.RegisterModule<CertificatesModule>();
            builder.RegisterModule<SpacesModule>();
            builder.RegisterModule<ScheduledJobsCoreModule>();
            builder.RegisterModule<NodaTimeModule>();
            builder.RegisterModule<TimeModule>();
            builder.RegisterModule<ConfigurationStoreModule>();
            builder.RegisterModule<GitHubIssueTrackerModule>();
            builder.RegisterModule<PessimisticConcurrencyModule>();
            builder.RegisterModule<ModellingDomainModule>();
            builder.RegisterModule<ServerExtensibilityStoreModule>();
            builder.RegisterModule<RelationalStoreModule>();
            builder.RegisterModule<CreateReleasesModule>();
            builder.RegisterModule<CreateGitRunbookModule>();
            builder.RegisterModule<RunbookSnapshotCreationModule>();
            builder.RegisterModule<ServerStorageModule>();
            builder.RegisterModule<ServerTasksModule>();
            builder.RegisterModule<DatabasePersistenceModule>();
            builder.RegisterModule<DocumentStoresModule>();
            builder.RegisterModule<GitModule>();
            builder.RegisterModule<GitPersistenceModule>();
            builder.RegisterModule<OclModule>();
            builder.RegisterModule<DeploymentFreezesModule>();
            builder.RegisterModule<EntityFrameworkModule>();
            builder.RegisterModule<DeletionVetoCheckModule>();
            builder.RegisterModule<RelatedDocumentsModule>();
            builder.RegisterModule<LicensingModule>();
            builder.RegisterModule<TenantsModule>();
            builder.RegisterModule<TagSetsModule>();
            builder.RegisterModule<DashboardModule>();
            builder.RegisterModule<DashboardConfigurationModule>();
            builder.RegisterModule<ProjectsModule>();
            builder.RegisterModule<ProjectTriggersModule>();
            builder.RegisterModule<SampleProjectsModule>();
            builder.RegisterModule<ReleaseCreationModule>();
            builder.RegisterModule<ReleaseTemplatesModule>();
            builder.RegisterModule<ProgressionModule>();
            builder.RegisterModule<CloudTemplatesModule>();
            builder.RegisterModule<UnitOfWorkModule>();
            builder.RegisterModule<MaintenanceOperationsModule>();
            builder.RegisterModule<UnitOfWorkExecutorModule>();
            builder.RegisterModule<PackageFeedModule>();
            builder.RegisterModule<PackageCacheModule>();
            builder.RegisterModule<BuiltInFeedModule>();
            builder.RegisterModule<EventStoreCleanerModule>();
            builder.RegisterModule<DeploymentManifestCleanerModule>();
            builder.RegisterModule<FluentValidationModule>();
            builder.RegisterModule<DataMigrationsModule>();
            builder.RegisterModule<TelemetryModule>();
            builder.RegisterModule<Auditing.AuditingModule>();
            builder.RegisterModule<MediatorModule>();
            builder.RegisterModule<DomainEventsModule>();
            builder.RegisterModule<PeriodicBackgroundServicesModule>();
            builder.RegisterModule<BusinessProcessesModule>();
            builder.RegisterModule<OctopusFeatureTogglesModule>();
            // Unlike its neighbours, this module is constructed explicitly because it takes the
            // scanned set of non-abstract types from AppDomainScanner.NonAbstractOctopusTypes as a
            // constructor argument.
            builder.RegisterModule(new FeatureTogglesModule(AppDomainScanner.NonAbstractOctopusTypes));
            builder.RegisterModule<CalvaDorAsAFeatureToggleConsumerModule>();
            builder.RegisterModule<EnvironmentVariableConfigurationModule>();
            builder.RegisterModule<DeprecationsModule>();
            builder.RegisterModule<EventsModule>();
            builder.RegisterModule<InsightsModule>();
            builder.RegisterModule<PackagesModule>();
            builder.RegisterModule<ContributorsModule>();
            builder.RegisterModule<FeedHelperModule>();
            builder.RegisterModule<MachinesModule>();
            builder.RegisterModule<AuditStreamModule>();
            builder.RegisterModule<FeatureTrialModule>();
            builder.RegisterModule<LifecyclesModule>();
            builder.RegisterModule<ActionTemplatesModule>();
            builder.RegisterModule<VariablesModule>();
            builder.RegisterModule<PackageProcessingModule>();
            builder.RegisterModule<GitHubAppModule>();
            builder.RegisterModule<EndpointsModule>();
            builder.RegisterModule<ProcessTemplatesModule>();
            builder.RegisterModule<CompliancePoliciesModule>();
            builder.RegisterModule<ProjectTemplatesModule>();
            builder.RegisterModule<GrpcModule>();
            builder.RegisterModule<PlatformHubModule>();
            builder.RegisterModule<PlatformHubConnectionConfigurationModule>();
            builder.RegisterModule<KubernetesModule>();
            builder.RegisterModule<Features.Maintenance.MaintenanceModule>();
            builder.RegisterModule<Features.CustomFields.CustomFieldsModule>();
            builder.RegisterModule<DeploymentCoreModule>();
            builder.RegisterModule<StepPackagesCoreModule>();
            builder.RegisterModule<ScimModule>();
            builder.RegisterModule<SupportRequestsModule>();
            builder.RegisterModule<RetentionModule>();
            builder.RegisterModule<ApprovalsModule>();
            builder.RegisterModule<AutofacComponentsModule>();
            // The ILogger registration in CoreLoggingModule resolves ContainerProvenance from this
            // ResolutionTracking namespace, so resolving a logger fails unless some registration
            // supplies ContainerProvenance.
            builder.RegisterModule<ResolutionTrackingModule>();
            builder.RegisterModule<CommunityActionTemplatesModule>();
            builder.RegisterModule<OnboardingModule>();
            builder.RegisterModule<PerformanceConfigurationModule>();
            builder.RegisterModule<TargetsScripting>();
            builder.RegisterModule<ConfigurationInfrastructureModule>();
            // CoreLoggingModule calls ModuleGuard.Add before it registers anything, so its ILogger
            // registration is skipped whenever that call returns false.
            builder.RegisterModule<CoreLoggingModule>();
            builder.RegisterModule<JsonSerializationModule>();
            builder.RegisterModule<SecurityModule>();
            builder.RegisterModule<RestrictionsModule>();
            builder.RegisterModule<CacheKeyModule>();
            builder.RegisterModule<HalibutModule>();
            builder.RegisterModule<EphemeralEnvironmentModule>();
            builder.RegisterModule<Octopus.Core.ExecutionsV2.Infrastructure.CoreConfiguredEndpointModule>();
            builder.RegisterModule<OpenTelemetryTraceFileExportModule>();

            // Gives one ServiceModeProvider for the root scope, shared by every child scope. It is
            // resolved by its concrete type because AsSelf exposes it under no interface.
            builder.RegisterType<ServiceModeProvider>().AsSelf().InstancePerRootLifetimeScope();

            // No lifetime is given, so Autofac's default applies and each resolution of
            // ICreateInterruptionResourceFromInterruption gets a new instance.
            builder.RegisterType<Mapping.Mappings.InterruptionMappings.CreateInterruptionResourceFromInterruption>().As<Mapping.Mappings.InterruptionMappings.ICreateInterruptionResourceFromInterruption>();

            // The build information, action name and tag name mappers are each shared within a
            // lifetime scope.
            builder.RegisterType<OctopusBuildInformationMapper>().As<IOctopusBuildInformationMapper>().InstancePerLifetimeScope();
            builder.RegisterType<CanonicalActionNameMapper>().As<ICanonicalActionNameMapper>().InstancePerLifetimeScope();
            builder.RegisterType<CanonicalTagNameMapper>().As<ICanonicalTagNameMapper>().InstancePerLifetimeScope();
            // InstancePerDependency gives every consumer its own StepPackageInputsMapper, so any
            // state it holds is never shared between consumers.
            builder.RegisterType<StepPackageInputsMapper>().As<IStepPackageInputsMapper>().InstancePerDependency();

            // Uses InstancePerLifetimeScopeOnly rather than the InstancePerLifetimeScope used by
            // the mappers above; ITransactionNamingService below is registered the same way.
            builder.RegisterType<InheritedScopeLifetimeScopeProvider>().As<ILifetimeScopeProvider>().InstancePerLifetimeScopeOnly();

            builder.RegisterType<TransactionNamingService>().As<ITransactionNamingService>().InstancePerLifetimeScopeOnly();

            // The no-op auth cache and server task registrations are each single instances for the
            // root scope, shared by all child scopes, and are listed after every module above.
            builder.RegisterType<NoopAuthCache>().As<IAuthCache>().InstancePerRootLifetimeScope();
            builder.RegisterType<NoopServerTaskRegistrations>().As<Octopus.Core.Model.ServerTasks.IServerTaskRegistrations>().InstancePerRootLifetimeScope();
        }
    }

    /// <summary>
    /// Both members throw NotImplementedException, so any code that resolves
    /// IServerTaskRegistrations from this container fails as soon as it asks for a task's
    /// controller or arguments.
    /// </summary>
    public class NoopServerTaskRegistrations : IServerTaskRegistrations
    {
        public (Type, object) GetControllerAndArgumentsForTask(ServerTask task)
        {
            throw new NotImplementedException();
        }

        public T GetArguments<T>(ServerTask task) where T : class
        {
            throw new NotImplementedException();
        }
    }
}
