/*
 * Registers one Halibut timeouts-and-limits object per root lifetime scope. The object starts from
 * the library's recommended values with TCP keep-alive switched on. An environment variable can
 * override the connection cap per polling subscription. Two feature toggles, resolved from the
 * container, set TCP no-delay and the async listener.
 */
using Autofac;
using Halibut.Diagnostics;
using Octopus.Core.Orchestration.Targets.Tentacles;
using Octopus.Core.Properties;

namespace Octopus.Core
{
    public class HalibutModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.Register(HalibutTimeoutsAndLimits).As<HalibutTimeoutsAndLimits>()
                .InstancePerRootLifetimeScope();
        }

        static HalibutTimeoutsAndLimits HalibutTimeoutsAndLimits(IComponentContext c)
        {
            var halibutTimeoutsAndLimits = Halibut.Diagnostics.HalibutTimeoutsAndLimits.RecommendedValues();
            halibutTimeoutsAndLimits.TcpKeepAliveEnabled = true;

            // The override applies only when TryGet reports a value; otherwise the recommended cap
            // stays in place.
            if (EnvironmentVariables.TryGet("OCTOPUS__Halibut__MaximumActiveTcpConnectionsPerPollingSubscription",
                    out int? maximumActiveTcpConnectionsPerPollingSubscriptionOverride))
            {
                halibutTimeoutsAndLimits.MaximumActiveTcpConnectionsPerPollingSubscription = maximumActiveTcpConnectionsPerPollingSubscriptionOverride;
            }

            halibutTimeoutsAndLimits.TcpNoDelay = c.Resolve<EnableTcpNoDelayHalibutFeatureToggle>().IsEnabled;
            halibutTimeoutsAndLimits.UseAsyncListener = c.Resolve<AsyncListenerHalibutFeatureToggle>().IsEnabled;
            
            return halibutTimeoutsAndLimits;
        }

    }
}
