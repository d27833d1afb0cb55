/*
 * Registers security services with Autofac. The principal factory, the principal loader and the
 * PKCE generator get one instance per root lifetime scope. The PKCE verifier repository, OpenID
 * configuration provider, JSON web key provider and signing key validator get one instance per
 * lifetime scope.
 */
using Autofac;
using Octopus.Core.Features.OpenIdConfigurations;
using Octopus.Core.Features.Signing;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Permissions;
using Octopus.Core.Security.Pkce;
using Octopus.Core.Security.Pkce.Interfaces;

namespace Octopus.Core.Security
{
    public class SecurityModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<UnScopedPrincipalFactory>().As<IUnScopedPrincipalFactory>().InstancePerRootLifetimeScope();
            builder.RegisterType<OctopusPrincipalLoader>().As<IOctopusPrincipalLoader>().InstancePerRootLifetimeScope();
            // Registered under every interface it implements, with no lifetime call, so Autofac's
            // default of a new instance per resolve applies.
            builder.RegisterType<UserPermissionService>().AsImplementedInterfaces();
            builder.RegisterType<PkceGenerator>().As<IPkceGenerator>().InstancePerRootLifetimeScope();
            builder.RegisterType<PkceCodeVerifierRepository>().As<IPkceCodeVerifierRepository>().InstancePerLifetimeScope();
            builder.RegisterType<OpenIdConfigurationProvider>().As<IOpenIdConfigurationProvider>().InstancePerLifetimeScope();
            builder.RegisterType<JsonWebKeyProvider>().As<IJsonWebKeyProvider>().InstancePerLifetimeScope();
            builder.RegisterType<SigningKeyValidator>().As<ISigningKeyValidator>().InstancePerLifetimeScope();
        }
    }
}
