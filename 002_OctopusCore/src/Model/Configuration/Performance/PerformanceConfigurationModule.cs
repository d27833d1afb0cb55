/*
 * Registers PerformanceConfigurationStore with Autofac as IPerformanceConfigurationStore, one
 * instance per lifetime scope. Components resolved in the same scope therefore share a single
 * store.
 */
using Autofac;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Model.Configuration.Performance
{
    public class PerformanceConfigurationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<PerformanceConfigurationStore>().As<IPerformanceConfigurationStore>()
                .InstancePerLifetimeScope();
        }
    }
}
