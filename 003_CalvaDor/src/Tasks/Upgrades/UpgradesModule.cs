/*
 * Autofac module that registers TentaclePackageLocator as ITentaclePackageLocator, with Autofac's
 * default of a new instance for each resolution.
 */
using Autofac;

namespace CalvaDor.Tasks.Upgrades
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
