/*
 * Registers with Autofac the services used to reach and run work on deployment targets: bundled
 * and consolidated package stores, deployment tools found by assembly scanning, Tentacle and SSH
 * clients and facades, script runners, and the processors and orchestrators that act on service
 * messages. Each registration picks a lifetime. InstancePerRootLifetimeScope gives one instance
 * for the whole container, InstancePerLifetimeScope gives one per child scope, and
 * InstancePerDependency or no lifetime call gives a new instance on each resolve. Types registered
 * AsSelf, or with no As call, resolve by their concrete type; the others resolve only through the
 * interfaces named.
 */
using System.Linq;
using Autofac;
using Octopus.Calamari.ConsolidatedPackage;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Orchestration.ServerTasks.Deploy.ActionDispatch;
using Octopus.Core.Threading;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.Orchestration.Targets.Ssh.Connectivity;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Shared.Configuration;
using Octopus.Shared.Scripts;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets
{
    public class TargetsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // The diffable store lives per lifetime scope, so each child scope gets its own,
            // whereas the plain store on the next registration is one shared root instance.
            builder.RegisterType<DiffableBundledPackageStore>()
                .As<IDiffableBundledPackageStore>()
                .InstancePerLifetimeScope();

            builder.RegisterType<BundledPackageStore>()
                .As<IBundledPackageStore>()
                .InstancePerRootLifetimeScope();

            // Registered as itself and as ICustomDirectoryBundledPackage on a single registration,
            // so both services resolve to the same root instance.
            builder.RegisterType<CustomDirectoryBundledPackageSourceBase>()
                .AsSelf()
                .As<ICustomDirectoryBundledPackage>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<ProgramDirectoryBundledPackageSourceBase>()
                .AsSelf()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<ConsolidatedPackageBundledPackageSource>()
                .AsSelf()
                .InstancePerRootLifetimeScope();

            // IsEnabled is read once, when the module loads, so exactly one
            // IConsolidatedPackageProvider is registered and a later change to the flag does not
            // affect a built container.
            if (DevConsolidatedPackageProvider.IsEnabled)
            {
                builder.RegisterType<DevConsolidatedPackageProvider>()
                    .As<IConsolidatedPackageProvider>()
                    .InstancePerRootLifetimeScope();
            }
            else
            {
                builder.RegisterType<BundledConsolidatedPackageProvider>()
                    .As<IConsolidatedPackageProvider>()
                    .InstancePerRootLifetimeScope();
            }

            // ConsolidatedPackageFactory needs to be shared for the consolidated package to be built only once
            builder.RegisterType<ConsolidatedPackageFactory>()
                .AsSelf()
                .InstancePerRootLifetimeScope();

            // No lifetime is given, so Autofac's default applies: a new instance on every resolve,
            // reachable only by its concrete type.
            builder.RegisterType<OctopusConsolidatedPackageStreamProvider>();

            builder.RegisterType<AvailablePackageRepository>()
                .AsSelf()
                .As<IAvailablePackageRepository>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<AvailableDeploymentToolsRepository>()
                .As<IAvailableDeploymentToolsRepository>()
                .InstancePerRootLifetimeScope();

            // This picks up every concrete IDeploymentTool found by scanning.
            // StepPackageDeploymentTool is left out here, so any registration it gets must be made
            // elsewhere; if it were also scanned in, consumers of IEnumerable<IDeploymentTool>
            // would see it as well. InPathDeploymentTool is left out too: it is the base of tools
            // such as JavaIntegrationLibraryDeploymentTool and is only built with its arguments.
            var deploymentToolsToRegister = AppDomainScanner.NonAbstractOctopusTypes
                .Where(t => t.IsAssignableTo<IDeploymentTool>())
                .Where(t => t != typeof(StepPackageDeploymentTool) && t != typeof(InPathDeploymentTool));

            // Each scanned type becomes its own component, exposed only as IDeploymentTool, with
            // one root instance per type. Resolving IEnumerable<IDeploymentTool> yields them all,
            // and an empty scan registers nothing.
            builder.RegisterTypes(deploymentToolsToRegister.ToArray()).As<IDeploymentTool>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<BundledPackageStoreCache>()
                .As<IBundledPackageStoreCache>()
                .InstancePerRootLifetimeScope();

            // Neither this store nor the cache below has a lifetime, so each resolve builds a
            // fresh one.
            builder.RegisterType<TentacleUpgradePackageStore>()
                .As<ITentacleUpgradePackageStore>();
            builder.RegisterType<TentacleUpgradePackageCache>()
                .As<ITentacleUpgradePackageCache>();

            builder.RegisterType<BundledPackageStoreConfiguration>()
                .As<IBundledPackageStoreConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<WritableBundledPackageStoreConfiguration>()
                .As<IWritableBundledPackageStoreConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<LoggingConfiguration>()
                .As<ILoggingConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<DockerScriptBuilder>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<LocalScriptRunner>()
                .As<ILocalScriptRunner>()
                .InstancePerLifetimeScope();

            // Also transient, so each consumer gets its own file system instance.
            builder.RegisterType<OctopusPhysicalFileSystem>()
                .As<IOctopusFileSystem>();

            builder.RegisterType<OfflineDropTargetFactory>()
                .AsSelf()
                .InstancePerLifetimeScope();

            builder.RegisterType<FROZEN_OfflineDropTargetFactory>()
                .AsSelf()
                .InstancePerLifetimeScope();

            // This is an open generic, so each closed type argument gets its own root-scoped
            // coordinator, shared by every consumer of that closed type.
            builder.RegisterGeneric(typeof(SingleWorkerDoesWorkCoordinator<>))
                .As(typeof(ISingleWorkerDoesWorkCoordinator<>))
                .InstancePerRootLifetimeScope();

            builder.RegisterType<TentacleClientFactory>().As<ITentacleClientFactory>().InstancePerLifetimeScope();
            // Resolved by concrete type; it wraps the ITentacleClientFactory registered just
            // above, and both are scoped per lifetime scope.
            builder.RegisterType<ConfiguredTentacleClientFactory>().InstancePerLifetimeScope();

            builder.RegisterType<Common.PackageDeltaFactory>().As<IPackageDeltaFactory>()
                .InstancePerLifetimeScope();

            builder.RegisterType<ScriptWorkspaceFactory>()
                .As<IScriptWorkspaceFactory>()
                .InstancePerLifetimeScope();

            // Exposed as the interface and as itself on one registration, so both resolve to the
            // same instance within a scope.
            builder.RegisterType<SshCommandObserver>()
                .As<ISshCommandObserver>()
                .AsSelf()
                .InstancePerLifetimeScope();

            // SshBashPaths, SshRemoteEndpointFacade and SshBashExecutor are per dependency, so
            // each resolve gets a new object, while the facade factory below is per scope.
            builder.RegisterType<SshBashPaths>().InstancePerDependency();

            builder.RegisterType<TentacleRemoteEndpointFacadeFactory>()
                .As<ITentacleRemoteEndpointFacadeFactory>()
                .InstancePerLifetimeScope();

            builder.RegisterType<SshRemoteEndpointFacade.Factory>()
                .As<SshRemoteEndpointFacade.IFactory>()
                .InstancePerLifetimeScope();

            builder.RegisterType<SshRemoteEndpointFacade>().InstancePerDependency();

            builder.RegisterType<SshBashExecutor>()
                .As<ISshBashExecutor>()
                .InstancePerDependency();

            builder.RegisterType<MachinePolicyHealthCheck>().InstancePerLifetimeScope();

            builder.RegisterType<CommandLineRunner>().As<ICommandLineRunner>().InstancePerLifetimeScope();
            
            // ServiceMessageProcessor: ServiceMessage handling
            builder.RegisterType<PrecheckServiceMessageProcessor>().As<IPrecheckServiceMessageProcessor>()
                .InstancePerRootLifetimeScope();
            // The precheck processor above is shared across the container, but this processor is
            // per scope, so each child scope gets its own.
            builder.RegisterType<ServiceMessageProcessor>()
                .As<IServiceMessageProcessor>()
                .InstancePerLifetimeScope();
            
            // Orchestrators
            builder.RegisterType<ActionCommandServiceMessageProcessor>().As<IActionCommandServiceMessageProcessor>().InstancePerLifetimeScope();
            // Three orchestrators share IActionCommandServiceMessageOrchestrator. Resolving
            // IEnumerable of it returns all three, while resolving a single one gets the last
            // registered, CreateDeploymentTargetOrchestrator.
            builder.RegisterType<CreateAccountOrchestrator>().As<IActionCommandServiceMessageOrchestrator>().InstancePerLifetimeScope();
            builder.RegisterType<DeleteDeploymentTargetMessageOrchestrator>().As<IActionCommandServiceMessageOrchestrator>().InstancePerLifetimeScope();
            builder.RegisterType<CreateDeploymentTargetOrchestrator>().As<IActionCommandServiceMessageOrchestrator>().InstancePerLifetimeScope();
            // Registered under IServiceMessageOrchestrator instead, so it is not among the action
            // command orchestrators above.
            builder.RegisterType<DeploymentTargetMetadataMessageOrchestrator>().As<IServiceMessageOrchestrator>().InstancePerLifetimeScope();
            // The provider and the health checker on the next line carry no lifetime and are built
            // anew on each resolve.
            builder.RegisterType<ActionCommandServiceMessageOrchestratorProvider>().As<IActionCommandServiceMessageOrchestratorProvider>();
            builder.RegisterType<HealthCheckerForNewDynamicInfrastructure>();

            // Register script observer strategy factory for tentacle client
            builder.RegisterType<ScriptObserverBackoffStrategyFactory>()
                .As<IScriptObserverBackoffStrategyFactory>()
                .InstancePerRootLifetimeScope();
        }
    }
}
