/*
 * Autofac module for consuming feature toggles: one ConfiguredFeatureToggleProvider per lifetime
 * scope, and a new CalvaDorEvaluationContextProvider for every resolution of
 * IEvaluationContextProvider.
 */
using Autofac;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles;

public class CalvaDorAsAFeatureToggleConsumerModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<ConfiguredFeatureToggleProvider>().As<IConfiguredFeatureToggleProvider>().InstancePerLifetimeScope();
        builder.RegisterType<CalvaDorEvaluationContextProvider>().As<IEvaluationContextProvider>().InstancePerDependency();
    }
}
