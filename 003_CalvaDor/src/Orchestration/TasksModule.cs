/*
 * Registers the orchestration layer's services with an Autofac container. Load adds registrations
 * for task logging, task registration and running, package and Git resource acquisition,
 * retention, artifacts, action dispatch and execution, health checks, the task queue and
 * service-message handling. It also pulls in three nested modules. Registration creates nothing;
 * Autofac builds each object when it is first resolved, and the lifetime chosen on each line
 * controls sharing. Root-scoped types get one instance per container, lifetime-scoped types are
 * shared within a scope, and per-dependency types are new on each resolve. Three groups are found
 * by scanning loaded types, so a new matching class is registered without editing this method.
 */
using System.Linq;
using Autofac;
using Octopus.Core.Modules;
using Octopus.Core.Threading;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Authentication;
using Octopus.Core.BuildInformation;
using Octopus.Core.Diagnostics;
using Octopus.Core.ExecutionsV2.ServiceMessages;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Accounts;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.MachineUpgrades;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Model;
using Octopus.Core.Model.DynamicInfrastructure;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Caching;
using Octopus.Core.ServerTasks;
using Octopus.Core.Sagas.TaskLogging;
using Octopus.Core.Tasks;
using Octopus.Core.Util.SmtpClient;
using CalvaDor.Orchestration.Logging;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessages;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Deferred;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.LetsEncrypt;
using CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments;
using CalvaDor.Orchestration.ServerTasks.SynchronizeCommunityActionTemplates;
using CalvaDor.Orchestration.ServerTasks.Migrations;
using CalvaDor.Orchestration.ServerTasks.Migrations.Util;
using CalvaDor.Orchestration.Targets.Artifacts;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.TaskQueue;
using CalvaDor.Sagas;
using TaskLogFactory = Octopus.Core.Diagnostics.TaskLog.TaskLogFactory;

namespace CalvaDor.Orchestration
{
    /// <summary>
    /// Registering this module on a ContainerBuilder makes Autofac call Load below against that
    /// builder.
    /// </summary>
    public class TasksModule : Module
    {
        /// <summary>
        /// Order matters only where one service has several registrations. Autofac gives a plain
        /// resolve the last registration, and gives an IEnumerable of that service all of them in
        /// registration order.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            // Both appenders are registered for ITaskLogAppender. A consumer of
            // IEnumerable<ITaskLogAppender> gets the relational appender, then the rolling one. A
            // plain ITaskLogAppender resolve gets RollingLogAppender because it is registered
            // later.
            builder.RegisterType<RelationalLogAppender>().As<ITaskLogAppender>().InstancePerRootLifetimeScope();
            builder.RegisterType<RollingLogAppender>().As<ITaskLogAppender>().InstancePerRootLifetimeScope();
            builder.RegisterType<StatelessTaskLogStateProvider>().As<ITaskLogStateProvider>().InstancePerRootLifetimeScope();
            // The provider is scoped per lifetime scope, unlike the root-scoped TaskLogFactory two
            // lines down, so each child scope gets its own provider.
            builder.RegisterType<UnitOfWorkTaskLogFactoryProvider>().As<IUnitOfWorkTaskLogFactoryProvider>().InstancePerLifetimeScope();
            // The decorator is exposed only as its concrete type and built fresh on every resolve.
            // Nothing on this line applies it as an Autofac decorator around other appenders.
            builder.RegisterType<UnitOfWorkTaskLogAppenderDecorator>().AsSelf().InstancePerDependency();
            builder.RegisterType<TaskLogFactory>().As<ITaskLogFactory>().InstancePerRootLifetimeScope();
            // Nested modules run their own Load against this same builder, so their registrations
            // land in the same container.
            builder.RegisterModule<TestAccountModule>();
            builder.RegisterModule<SmtpClientModule>();

            builder.RegisterModule<ServerTasks.Deploy.PlannedStepControllers.PlannedStepControllersModule>();

            // OnActivated runs after the instance is created and before it is handed out. With
            // root scope that happens once per container, so RegisterTasks runs a single time
            // before any consumer sees the registrations.
            builder.RegisterType<TaskRegistrations>()
                .As<ITaskRegistrations>()
                .InstancePerRootLifetimeScope()
                .OnActivated(e => e.Instance.RegisterTasks());
            
            builder.RegisterType<ServerTaskRegistrations>()
                .As<IServerTaskRegistrations>()
                .InstancePerRootLifetimeScope();
            // The runner and the running-task runner are each one shared instance per container,
            // so any state they hold spans every scope.
            builder.RegisterType<ServerTaskRunner>()
                .As<IServerTaskRunner>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<RunningTaskRunner>()
                .As<IRunningTaskRunner>()
                .InstancePerRootLifetimeScope();

            // Per dependency: every consumer gets its own ProcessWideMutex object.
            builder.RegisterType<ProcessWideMutex>().As<IProcessWideMutex>().InstancePerDependency();

            // Scans this repository's non-abstract types for ITaskController implementations and
            // registers each under its concrete type, new per resolve. Adding such a class makes
            // it resolvable with no edit here. Callers must request the concrete type, because no
            // interface is exposed.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository.Where(t => t.IsAssignableTo<ITaskController>()).ToArray()).AsSelf().InstancePerDependency();
            builder.RegisterType<TransientErrorDetectionExecutor>().As<ITransientErrorDetectionExecutor>().InstancePerDependency();
            builder.RegisterType<LetsEncryptWrapper>().As<ILetsEncryptWrapper>().InstancePerDependency();
            builder.RegisterType<NodeMaintenanceModeHelper>().As<INodeMaintenanceModeHelper>().InstancePerDependency();
            // Uses InstancePerLifetimeScopeOnly rather than Autofac's built-in
            // InstancePerLifetimeScope; the same extension is used for the machine and
            // health-check queries further down.
            builder.RegisterType<MaintenanceModeHelper>().As<IMaintenanceModeHelper>().InstancePerLifetimeScopeOnly();
            builder.RegisterType<ServerRestarter>().As<IServerRestarter>().InstancePerDependency();

            // Acquire step dependencies
            builder.RegisterType<AcquisitionTaskPlanner>().As<IAcquisitionTaskPlanner>().InstancePerLifetimeScope();
            // The factory is per dependency while the planner above is per scope, so consumers in
            // one scope share a planner but each get their own factory.
            builder.RegisterType<AcquisitionTaskFactory>().As<IAcquisitionTaskFactory>().InstancePerDependency();
            // There is no As clause, so DependencyBuilder resolves only by its own type, shared
            // within a scope.
            builder.RegisterType<DependencyBuilder>().InstancePerLifetimeScope();
            builder.RegisterType<RequiredPackageListBuilder>().As<IRequiredPackageListBuilder>().InstancePerLifetimeScope();
            builder.RegisterType<DeploymentDependencyMachineProvider>().As<IDeploymentDependencyMachineProvider>().InstancePerLifetimeScope();
            builder.RegisterType<RequiredGitResourceListBuilder>().As<IRequiredGitResourceListBuilder>().InstancePerLifetimeScope();

            builder.RegisterType<DeploymentPackageDownloaderFactory>()
                .As<IDeploymentPackageDownloaderFactory>()
                .InstancePerLifetimeScope();
            builder.RegisterType<GitResourcePackageCreator>().As<IGitResourcePackageCreator>().InstancePerLifetimeScope();

            // No lifetime is given, so Autofac's default applies: a new instance on every resolve.
            // The three Acquire*PackageTask registrations below are likewise concrete-only and per
            // resolve.
            builder.RegisterType<PackageFeedPackageDownloader>().As<IPackageFeedPackageDownloader>();
            builder.RegisterType<AcquireMachinePackageTask>();
            builder.RegisterType<AcquireServerPackageTask>();
            builder.RegisterType<AcquireNoWherePackageTask>();

            builder.RegisterType<OfflineDropMachinePackageAcquirer>().As<IOfflineDropMachinePackageAcquirer>().InstancePerLifetimeScope();

            // Shared per scope behind its interface, like the other package acquisition services
            // registered next to it.
            builder.RegisterType<FROZEN_PackageStagingMediator>().As<FROZEN_IPackageStagingMediator>().InstancePerLifetimeScope();
            builder.RegisterType<DownloadPackageAndPushToAgent>().As<IDownloadPackageAndPushToAgent>().InstancePerLifetimeScope();
            builder.RegisterType<PackageAcquisitionPushPackage>().As<IPackageAcquisitionPushPackage>().InstancePerLifetimeScope();
            builder.RegisterType<DownloadPackageOnAgent>().As<IDownloadPackageOnAgent>().InstancePerLifetimeScope();
            builder.RegisterType<DownloadPackageOnAgentSteps>().As<IDownloadPackageOnAgentSteps>().InstancePerLifetimeScope();
            // These three downloaders have neither interface nor lifetime, so callers request them
            // by concrete type and get a fresh one each time. StagingPackageDownloader below is
            // instead shared per scope behind its interface.
            builder.RegisterType<DownloadNowPackageDownloader>()
                .AsSelf();
            builder.RegisterType<DownloadNowGitResourcePackageCacher>()
                .AsSelf();
            builder.RegisterType<DeploymentPackageDownloader>()
                .AsSelf();
            builder.RegisterType<StagingPackageDownloader>()
                .As<IStagingPackageDownloader>()
                .InstancePerLifetimeScope();

            // Each delta-push step is its own per-scope service. Within one scope, any of these
            // steps that depend on one another share a single instance of each.
            builder.RegisterType<PackageAcquisitionTryFindPackageInCache>().As<IPackageAcquisitionTryFindPackageInCache>().InstancePerLifetimeScope();
            builder.RegisterType<PackageAcquisitionGetLocalAndRemotePackagesForDelta>().As<IPackageAcquisitionGetLocalAndRemotePackagesForDelta>().InstancePerLifetimeScope();
            builder.RegisterType<PackageAcquisitionPushEntirePackage>().As<IPackageAcquisitionPushEntirePackage>().InstancePerLifetimeScope();
            builder.RegisterType<PackageAcquisitionUploadAndApplyDelta>().As<IPackageAcquisitionUploadAndApplyDelta>().InstancePerLifetimeScope();
            builder.RegisterType<PackageAcquisitionPushPackageWithDeltaCompression>().As<IPackageAcquisitionPushPackageWithDeltaCompression>().InstancePerLifetimeScope();
            builder.RegisterType<PackageAcquisitionTryPushPackageAsDelta>().As<IPackageAcquisitionTryPushPackageAsDelta>().InstancePerLifetimeScope();
            builder.RegisterType<ReleaseGarbageCollector>().As<IReleaseGarbageCollector>().InstancePerDependency();
            // Both retention applicators are concrete-only and per resolve. The nested
            // RetentionConfig is also resolvable, and a fresh one is built for each consumer.
            builder.RegisterType<RetentionPolicyApplicator>().AsSelf().InstancePerDependency();
            builder.RegisterType<RunbookRetentionPolicyApplicator>().AsSelf().InstancePerDependency();
            builder.RegisterType<RunbookRetentionPolicyApplicator.RetentionConfig>().AsSelf().InstancePerDependency();
            builder.RegisterType<ArtifactFactory>().As<IArtifactFactory>().InstancePerLifetimeScope();
            // The namespace-qualified names pin the implementation to Targets.Artifacts and the
            // interface to Octopus.Core.Orchestration.Artifacts, whatever the imported namespaces
            // contain.
            builder.RegisterType<Targets.Artifacts.ArtifactStore>().As<Octopus.Core.Orchestration.Artifacts.IArtifactStore>().InstancePerLifetimeScope();
            // This type is registered only as itself, so it never satisfies IArtifactStore; that
            // interface resolves to the ArtifactStore on the line above.
            builder.RegisterType<FROZEN_ArtifactStore>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<MigratorCommandFactory>().As<IMigratorCommandFactory>().InstancePerLifetimeScope();
            // Project import/export: plain stand-ins for the import/export engine (see their files).
            builder.RegisterType<ServerTasks.ImportExport.ProjectExporter>().As<ServerTasks.ImportExport.IExporter>().InstancePerDependency();
            // The importer and exporter are new on every resolve, so no two consumers share one.
            builder.RegisterType<ServerTasks.ImportExport.ProjectImporter>().As<ServerTasks.ImportExport.IImporter>().InstancePerDependency();
            // global:: starts the name lookup at the root namespace, so a nested namespace named
            // Octopus inside CalvaDor cannot capture it.
            builder.RegisterType<global::Octopus.ImportExport.Import.UploadedFilePathProvider>().AsSelf().InstancePerDependency();

            // One registration exposes two services, so within a scope, resolving either
            // AdHocActionDispatcher or IAdHocActionDispatcher returns the same object.
            builder.RegisterType<AdHocActionDispatcher>().AsSelf().As<IAdHocActionDispatcher>().InstancePerLifetimeScope();

            // Deferred action executor dependencies
            builder.RegisterType<DeferredExecutor>().InstancePerDependency();
            // Like DeferredExecutor and ImmediateExecutor, this executor is resolvable only by its
            // concrete type and is built fresh on every resolve.
            builder.RegisterType<FROZEN_DeferredExecutor>().InstancePerDependency();
            builder.RegisterType<ImmediateExecutor>().InstancePerDependency();
            // Immediate action executor dependencies
            builder.RegisterType<RunOnTargetArgumentsBuilder>().AsSelf().InstancePerDependency();

            builder.RegisterType<DeploymentPackageResolverFactory>()
                .As<IDeploymentPackageResolverFactory>()
                .InstancePerLifetimeScope();

            builder.RegisterType<ScheduledProjectTriggerProcessor>().As<IScheduledProjectTriggerProcessor>().InstancePerDependency();

            // Machine health check dependencies
            builder.RegisterType<HealthResultSummaryLogger>().As<IHealthResultSummaryLogger>().InstancePerLifetimeScope();
            builder.RegisterType<TentacleVersionChecker>().As<ITentacleVersionChecker>().InstancePerDependency();
            // This, HealthCheckCleanUnavailableMachines and BuildInformationCleaner take the
            // default per-dependency lifetime.
            builder.RegisterType<ServerTasks.Deploy.Steps.HealthCheck.HealthCheckCore>().As<ServerTasks.Deploy.Steps.HealthCheck.IHealthCheckCore>();
            builder.RegisterType<HealthCheckCleanUnavailableMachines>().As<IHealthCheckCleanUnavailableMachines>();
            // Open generic registration: a request for IDeleteMachineCommand<Foo> builds
            // DeleteMachineCommand<Foo>, and likewise for any type argument the class's
            // constraints allow.
            builder.RegisterGeneric(typeof(DeleteMachineCommand<>)).As(typeof(IDeleteMachineCommand<>));
            builder.RegisterType<BuildInformationCleaner>().As<IBuildInformationCleaner>();

            builder.RegisterType<ScheduledRunbookRunAction>().As<IScheduledRunbookRunAction>();

            // TaskQueue
            builder.RegisterType<TaskQueueLimiter>().AsImplementedInterfaces();
            // One queue per container, exposed as itself and as every interface it implements, so
            // all those services reach the same queue state. TaskQueueLimiter above also exposes
            // only its interfaces, but gets the default per-resolve lifetime.
            builder.RegisterType<TaskQueue.TaskQueue>()
                .AsSelf()
                .AsImplementedInterfaces()
                .InstancePerRootLifetimeScope();

            // No lifetime is given, so a new downloader is built on each resolve.
            builder.RegisterType<BuiltInWorkerPackageDownloader>()
                .As<IBuiltInWorkerPackageDownloader>();

            // System integrity checks
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => typeof(ServerTasks.SystemIntegrityCheck.ISystemIntegrityCheck).IsAssignableFrom(t)).ToArray())
                .As<ServerTasks.SystemIntegrityCheck.ISystemIntegrityCheck>()
                .InstancePerDependency();

            // Root-scoped: the whole container shares one factory.
            builder.RegisterType<ServerTaskFactory>()
                .As<IServerTaskFactory>()
                .InstancePerRootLifetimeScope();
            
            builder.RegisterType<MachinesQuery>()
                .As<IMachinesQuery>()
                .InstancePerLifetimeScopeOnly();

            // These four registrations of the same interface are keyed by
            // HealthCheckApplicability, and a caller picks one by key; for example, key
            // MachinePolicy yields HealthCheckMachinePolicyQuery. An unkeyed resolve of the
            // interface does not return any of them. A key with no registration here fails to
            // resolve.
            builder.RegisterType<HealthCheckApplicableMachinesQuery>().Keyed<IHealthCheckApplicableMachinesQuery>(HealthCheckApplicability.Everything)
                .InstancePerLifetimeScopeOnly();
            builder.RegisterType<HealthCheckMachinePolicyQuery>().Keyed<IHealthCheckApplicableMachinesQuery>(HealthCheckApplicability.MachinePolicy)
                .InstancePerLifetimeScopeOnly();
            builder.RegisterType<HealthCheckApplicableCloudTargetsQuery>().Keyed<IHealthCheckApplicableMachinesQuery>(HealthCheckApplicability.CloudTargetsInSpace)
                .InstancePerLifetimeScopeOnly();
            builder.RegisterType<HealthCheckSingleMachineQuery>().Keyed<IHealthCheckApplicableMachinesQuery>(HealthCheckApplicability.SingleMachine)
                .InstancePerLifetimeScopeOnly();

            // Both filters join the IHealthCheckMachineFilter collection, with the
            // tenanted-permissions filter first. Each can also be resolved by its concrete type,
            // and within a scope that returns the same instance.
            builder.RegisterType<TenantedTargetsNotSupportedByTeamPermissionsFilter>().As<IHealthCheckMachineFilter>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<TargetsNotSupportingHealthCheckFilter>().As<IHealthCheckMachineFilter>().AsSelf().InstancePerLifetimeScope();

            builder.RegisterType<HealthCheckMachinePlanner>()
                .As<IHealthCheckMachinePlanner>()
                .InstancePerLifetimeScopeOnly();

            // One settings object serves the whole container.
            builder.RegisterType<DynamicInfrastructureLifecycleSettings>()
                .AsSelf()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<TaskPreconditionExecutor>()
                .As<ITaskPreconditionExecutor>()
                .InstancePerLifetimeScope();

            // Default lifetime: a new parallelism policy is built on each resolve.
            builder.RegisterType<DefaultTaskParallelism>()
                .As<IIntraTaskParallelism>();

            builder.RegisterType<CommunityActionTemplateUpdater>()
                .As<ICommunityActionTemplateUpdater>()
                .InstancePerDependency();
            builder.RegisterType<GetDownloadedCommunityActionTemplatesQuery>()
                .As<IGetDownloadedCommunityActionTemplatesQuery>()
                .InstancePerDependency();
            builder.RegisterType<GetLatestCommunityTemplatesQuery>()
                .As<IGetLatestCommunityTemplatesQuery>()
                .InstancePerDependency();

            builder.RegisterType<CreateTaskResourceFromServerTask>()
                .As<ICreateTaskResourceFromServerTask>()
                .InstancePerDependency();

            builder.RegisterType<CreateServerStatusServerTaskFromServerTask>()
                .As<ICreateServerStatusServerTaskFromServerTask>()
                .InstancePerDependency();

            builder.RegisterType<ExecutionWeightCalculator>()
                .As<IExecutionWeightCalculator>()
                .InstancePerDependency();

            builder.RegisterType<RemainingQueueDurationCalculator>()
                .As<IRemainingQueueDurationCalculator>()
                .InstancePerDependency();

            // TaskPriority serves IExecutionPriority and is built fresh on each resolve.
            builder.RegisterType<TaskPriority>().As<IExecutionPriority>().InstancePerDependency();
            // One type sits behind two interfaces. Because it is per dependency, a class that asks
            // for both interfaces gets two separate instances.
            builder.RegisterType<MachineService>()
                .As<ServerTasks.IMachineService>().As<IMachineOfflineService>()
                .InstancePerDependency();
            // This is per dependency, so resolving it as itself and as its interface yields
            // distinct objects.
            builder.RegisterType<DeploymentServiceMessagesPublisher>().AsSelf().As<IDeploymentServiceMessagesPublisher>().InstancePerDependency();
            // Root-scoped and exposed as itself and its interface, so every resolve anywhere in
            // the container returns the same executor.
            builder.RegisterType<ServiceMessageCommandExecutor>().AsSelf().As<IServiceMessageCommandExecutor>()
                .InstancePerRootLifetimeScope();

            // Scans this repository for classes that implement the non-generic
            // IConvertServiceMessageToCommand and also close IConvertServiceMessageToCommand<,>.
            // Each match is registered under every closed form it implements and under the
            // non-generic interface. Consumers can therefore request one closed form or enumerate
            // all converters, and each resolve is new.
            builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypesInThisRepository
                    .Where(t => t.IsAssignableTo<IConvertServiceMessageToCommand>() &&
                                t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConvertServiceMessageToCommand<,>))
                    ).ToArray())
                .AsClosedTypesOf(typeof(IConvertServiceMessageToCommand<,>))
                .As<IConvertServiceMessageToCommand>()
                .InstancePerDependency();
            builder.RegisterType<ServiceMessageConverterProvider>().AsSelf().InstancePerDependency();
            builder.RegisterType<FeedOidcContextProvider>()
                .As<IFeedOidcContextProvider>()
                .InstancePerDependency();
            // The builder factory is concrete-only and new per resolve.
            builder.RegisterType<ArgoCDActionCommandBuilderFactory>().AsSelf().InstancePerDependency();
            
            // One instance per container is shared by every consumer.
            builder.RegisterType<SagaServerTaskNames>()
                .As<ISagaServerTaskNames>()
                .InstancePerRootLifetimeScope();
        }
    }
}
