/*
 * Registers the two lifecycle helpers with Autofac under their own types, creating a new instance
 * for each dependency that resolves them.
 */
using Autofac;

namespace Octopus.Core.Features.Lifecycles
{
    public class LifecyclesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LegacyPhaseUpdater>().AsSelf().InstancePerDependency();
            builder.RegisterType<LifecycleRetentionPolicyLicenseChecker>().AsSelf().InstancePerDependency();
        }
    }
}
