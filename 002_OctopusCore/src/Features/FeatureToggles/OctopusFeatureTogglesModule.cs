/*
 * Registers the feature-toggle services with an Autofac container, each exposed only through its
 * interface. The HTTP client factory, auth token creator and client identifier creator are
 * registered per lifetime scope, so one instance is shared within a scope. The other three use
 * Autofac's default lifetime. Consumers must therefore resolve the interfaces, not the concrete
 * classes.
 */
using Autofac;
using Octopus.Core.Features.FeatureToggles.Rules.WhenAFeatureManifestIsStale;
using Octopus.Core.Model.FeatureToggles;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.FeatureToggles.Events;

namespace Octopus.Core.Features.FeatureToggles;

public class OctopusFeatureTogglesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<OctoToggleHttpClientFactory>().As<IOctoToggleHttpClientFactory>().InstancePerLifetimeScope();
        builder.RegisterType<OctoToggleAuthTokenCreator>().As<IOctoToggleAuthTokenCreator>().InstancePerLifetimeScope();
        builder.RegisterType<FeatureToggleClientIdentifierCreator>().As<IFeatureToggleClientIdentifierCreator>().InstancePerLifetimeScope();
        // No lifetime is given here or on the next two registrations, so Autofac's default applies
        // and each resolution gets a new instance.
        builder.RegisterType<CreateFeatureToggleResourceFromFeatureToggle>().As<ICreateFeatureToggleResourceFromFeatureToggle>();
        builder.RegisterType<FreeTextTenantTagValidator>().As<IFreeTextTenantTagValidator>();
        builder.RegisterType<TenantTagGroupsCreator>().As<IOctoToggleTenantTagGroupsCreator>();
    }
}
