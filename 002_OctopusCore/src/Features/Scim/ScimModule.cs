/*
 * Autofac module that registers the SCIM concurrency handler, provider configuration and API
 * metric collector, each as a single instance per root lifetime scope.
 */
using Autofac;
using Octopus.Core.Diagnostics;
using Octopus.Core.Features.Scim._2._0;
using Octopus.Core.Features.Scim.Metrics;

namespace Octopus.Core.Features.Scim
{
    public class ScimModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Registered as itself rather than by interface, and root-scoped so all resolutions
            // share one per-team lock dictionary.
            builder.RegisterType<ScimConcurrencyHandler>().AsSelf().InstancePerRootLifetimeScope();
            builder.RegisterType<ScimProviderConfiguration>().AsImplementedInterfaces().InstancePerRootLifetimeScope();
            builder.RegisterType<ScimApiMetricCollector>().AsImplementedInterfaces().InstancePerRootLifetimeScope();
        }
    }
}
