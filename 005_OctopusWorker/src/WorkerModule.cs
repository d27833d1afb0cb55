/*
 * An Autofac module that registers the worker's services in the container. Most are scoped per
 * lifetime scope; a few are singletons, and one uses the default lifetime. Types are exposed
 * either through an interface or, with AsSelf, by their concrete type.
 */
using Autofac;
using Octopus.Core.Packages;
using Octopus.Shared.Scripts;
using Octopus.Worker.Artifacts;
using Octopus.Worker.Azure;
using Octopus.Worker.Common;
using Octopus.Worker.OfflineDrop;
using Octopus.Worker.Scripting;
using Octopus.Worker.Server;
using Octopus.Worker.Spaces.Migration;
using Octopus.Worker.Ssh;
using Octopus.Worker.Ssh.Connectivity;
using Octopus.Worker.Tentacles;
using Octopus.Shared.Util;

namespace Octopus.Worker
{
    public class WorkerModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Runs the base Module's Load before adding this module's registrations.
            base.Load(builder);

            // As<T> makes the type resolvable only through that interface, not by its concrete
            // type.
            builder.RegisterType<ArtifactStore>().As<IArtifactStore>().InstancePerLifetimeScope();
            // InstancePerLifetimeScope shares one instance within each lifetime scope and creates
            // a new one for each new scope.
            builder.RegisterType<AzureCloudServiceWorkerFactory>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<AzureCommandFactory>().As<IAzureCommandFactory>().InstancePerLifetimeScope();
            builder.RegisterType<AzureWebAppWorkerFactory>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<BashCommandFactory>().AsSelf().InstancePerLifetimeScope();
            // SingleInstance makes one instance shared by every scope in the container.
            builder.RegisterType<BundledPackageStore>().As<IBundledPackageStore>().SingleInstance();
            // With no As or AsSelf call, Autofac exposes the type as itself. It is a singleton.
            builder.RegisterType<DockerScriptBuilder>().SingleInstance();
            builder.RegisterType<LocalScriptRunner>().As<ILocalScriptRunner>().InstancePerLifetimeScope();
            // No lifetime is given, so Autofac's default applies and a new instance is created on
            // every resolve.
            builder.RegisterType<OctopusPhysicalFileSystem>().As<IOctopusFileSystem>();
            builder.RegisterType<OfflineDropWorkerFactory>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<PackageDeltaFactory>().As<IPackageDeltaFactory>().InstancePerLifetimeScope();
            // The constructor needs IScriptService, ITaskContext and ISleep, which must be
            // resolvable in the same scope.
            builder.RegisterType<ScriptObserver>().As<IScriptObserver>().InstancePerLifetimeScope();
            builder.RegisterType<ScriptWorkspaceFactory>().As<IScriptWorkspaceFactory>().InstancePerLifetimeScope();
            builder.RegisterType<ServerScriptCommandFactory>().As<IServerScriptCommandFactory>().InstancePerLifetimeScope();
            builder.RegisterType<MigratorCommandFactory>().As<IMigratorCommandFactory>().InstancePerLifetimeScope();
            builder.RegisterType<SshCommandObserver>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<SshPaths>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<SshRemoteEndpointFacade>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<SshWorkerFactory>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<TentacleCommandFactory>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<TentacleWorkerFactory>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<MachinePolicyHealthCheck>().AsSelf().InstancePerLifetimeScope();
            builder.RegisterType<ExecuteCommandService>().As<IExecuteCommand>().InstancePerLifetimeScope();
        }
    }
}
