/*
 * Registers the health check services with Autofac: the provider factory, the updater, failure,
 * Calamari and deprecation helpers, the Kubernetes agent services, and each concrete health
 * provider keyed by its own type.
 */
using Autofac;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public class MachineHealthProviderModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<MachineHealthProviderFactory>()
            .As<IMachineHealthProviderFactory>()
            .InstancePerLifetimeScope();

        builder.RegisterType<MachineUpdater>()
            .As<IMachineUpdater>()
            .InstancePerLifetimeScope();

        builder.RegisterType<FailureDetector>()
            .As<IFailureDetector>()
            .InstancePerLifetimeScope();
        
        builder.RegisterType<CalamariUpdater>()
            .As<ICalamariUpdater>()
            .InstancePerLifetimeScope();

        builder.RegisterType<PlatformDeprecationChecker>()
            .As<IPlatformDeprecationChecker>()
            .InstancePerLifetimeScope();

        builder.RegisterType<KubernetesAgentUpgradeManager>().As<IKubernetesAgentUpgradeManager>().InstancePerLifetimeScope();
        builder.RegisterType<KubernetesAgentSupportedVersion>().As<IKubernetesAgentSupportedVersion>().InstancePerLifetimeScope();
        // InstancePerDependency gives every resolve a new instance, unlike the per-scope services
        // around it.
        builder.RegisterType<KubernetesTentacleMachineUpdater>().AsSelf().InstancePerDependency();
        builder.RegisterType<KubernetesAgentMetricsPublisher>().AsSelf().InstancePerDependency();
        builder.RegisterType<OctopusPermissionsControllerMetricsPublisher>().AsSelf().InstancePerLifetimeScope();

        RegisterHealthProvider<KubernetesTentacleHealthProvider>(builder);
        RegisterHealthProvider<SshEndpointHealthProvider>(builder);
        RegisterHealthProvider<TentacleHealthProvider>(builder);
        RegisterHealthProvider<OfflineDropHealthProvider>(builder);
        RegisterHealthProvider<VirtualTargetHealthProvider>(builder);
    }

    /// <summary>
    /// Keys each provider by its own Type, which is what MachineHealthProviderFactory looks up.
    /// InstancePerLifetimeScope shares one provider per scope.
    /// </summary>
    static void RegisterHealthProvider<TProvider>(ContainerBuilder builder) where TProvider : IMachineHealthProvider
    {
        builder.RegisterType<TProvider>()
            .Keyed<IMachineHealthProvider>(typeof(TProvider))
            .InstancePerLifetimeScope();
    }
}
