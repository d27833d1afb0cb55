/*
 * Registers TentaclePackageLocator with Autofac as the ITentaclePackageLocator the upgrade
 * orchestrator uses.
 */
using Autofac;
using CalvaDor.Communications;

namespace CalvaDor.Orchestration.Upgrade
{
    public class UpgradesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            builder.RegisterType<TentaclePackageLocator>().As<ITentaclePackageLocator>();
        }
    }
}
