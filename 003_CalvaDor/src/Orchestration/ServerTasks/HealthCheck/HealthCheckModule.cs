/*
 * Autofac module that registers the health check's tentacle updater, SHA1 support detector, two
 * script loaders and exception handler. It then adds the machine health provider registrations
 * through MachineHealthProviderModule.
 */
using Autofac;
using Octopus.Core.Modules;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class HealthCheckModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // TentacleUpdater is resolvable only by its concrete type.
            builder.RegisterType<TentacleUpdater>().AsSelf();
            builder.RegisterType<Sha1SupportDetector>().As<ISha1SupportDetector>();

            builder.RegisterType<TentacleHealthCheckScriptLoader>().AsSelf().InstancePerLifetimeScopeOnly();
            builder.RegisterType<SshHealthCheckScriptLoader>().AsSelf().InstancePerLifetimeScopeOnly();

            builder.RegisterType<MachineHealthCheckExceptionHandler>().As<IMachineHealthCheckExceptionHandler>().InstancePerLifetimeScopeOnly();

            builder.RegisterModule<MachineHealthProviderModule>();
        }
    }
}
