/*
 * Autofac module that registers one UpgradeCheckConfiguration shared across the container, and a
 * new UpgradeConfigurationStore for every resolution.
 */
using Autofac;

namespace CalvaDor.Configuration.UpgradeCheck
{
    public class UpgradeCheckModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<UpgradeCheckConfiguration>().As<IUpgradeCheckConfiguration>().SingleInstance();
            builder.RegisterType<UpgradeConfigurationStore>().As<IUpgradeConfigurationStore>().InstancePerDependency();
        }
    }
}
