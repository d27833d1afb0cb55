/*
 * Registers the correlation id provider once per lifetime scope, so everything resolved within one
 * scope shares the same correlation id.
 */
using Autofac;
using Octopus.Core.Modules;


namespace Octopus.Core.Infrastructure.Correlation
{
    public class CorrelationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<CorrelationIdProvider>()
                .As<ICorrelationIdProvider>()
                .InstancePerLifetimeScope();
        }
    }
}
