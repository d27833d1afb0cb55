/*
 * Autofac module that registers the OctoToggle HTTP client factory, the auth token creator and the
 * client identifier creator against their interfaces, with one shared instance of each per
 * lifetime scope.
 */
using Autofac;
using Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified;

namespace Octopus.Core.Model.Toggles;

public class OctopusFeatureTogglesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);
        builder.RegisterType<OctoToggleHttpClientFactory>().As<IOctoToggleHttpClientFactory>().InstancePerLifetimeScope();
        builder.RegisterType<OctoToggleAuthTokenCreator>().As<IOctoToggleAuthTokenCreator>().InstancePerLifetimeScope();
        builder.RegisterType<FeatureToggleClientIdentifierCreator>().As<IFeatureToggleClientIdentifierCreator>().InstancePerLifetimeScope();
    }
}
