/*
 * Autofac module that registers configuration document stores and path and URL helpers, each with
 * its own lifetime. Event retention and signing key stores are shared within a lifetime scope,
 * while most others are created fresh for each dependency.
 */
using Autofac;
using Octopus.Core.Authentication;
using Octopus.Core.DynamicWorkerPool;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Configuration
{
    public class ConfigurationStoreModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<OctopusPaths>().As<IOctopusPaths>();
            // A new store is created on every resolve, so no state held in the object is shared
            // between consumers.
            builder.RegisterType<PathConfigurationStore>().As<IPathConfigurationStore>().InstancePerDependency();
            builder.RegisterType<EventRetentionConfigurationStore>().As<IEventRetentionConfigurationStore>().InstancePerLifetimeScope();
            builder.RegisterType<RetentionPoliciesConfigurationStore>().As<IRetentionPoliciesConfigurationStore>().InstancePerDependency();
            builder.RegisterType<ArchiveLimitConfigurationStore>().As<IArchiveLimitConfigurationStore>().InstancePerDependency();
            builder.RegisterType<SigningKeyConfigurationStore>().As<ISigningKeyConfigurationStore>().InstancePerLifetimeScope();
            // One registration serves three interfaces. With per-dependency lifetime, resolving
            // any of them creates a separate instance, so two consumers never share one object.
            builder.RegisterType<AuthenticationConfigurationStore>()
                .As<IWriteableAuthenticationConfigurationStore>()
                .As<IOctopusAuthenticationConfigurationStore>()
                .As<IAuthenticationConfigurationStore>()
                .InstancePerDependency();

            // AsSelf lets consumers depend on the concrete type as well as the interface.
            builder.RegisterType<DynamicWorkerPoolConfigurationStore>()
                .As<IDynamicWorkerPoolConfigurationStore>()
                .AsSelf()
                .InstancePerDependency();

            builder.RegisterType<ServerUrlConfiguration>().As<IServerUrlConfiguration>().InstancePerDependency();
        }
    }
}
