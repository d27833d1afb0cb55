/*
 * Registers authentication services with Autofac: session store and cache, access token
 * generation, validation and configuration, and OIDC token and subject services, mostly shared
 * from the root scope.
 */
using Autofac;
using Octopus.Core.Modules;
using Octopus.Core.Authentication;
using Octopus.Core.Repositories;

namespace Octopus.Core.Infrastructure.Authentication
{
    public class AuthenticationCoreModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // When ModuleGuard.Add returns false, Load returns before registering anything.
            if (!ModuleGuard.Add(builder, this))
                return;

            base.Load(builder);

            // Both the concrete type and its interface resolve to the same root-scope instance.
            builder.RegisterType<UserSessionStore>().AsSelf().As<IUserSessionStore>().InstancePerRootLifetimeScope();
            builder.RegisterType<UserSessionCache>().AsSelf().As<IUserSessionCache>().InstancePerRootLifetimeScope();

            builder.RegisterType<AccessTokenGenerator>().As<IAccessTokenGenerator>().InstancePerRootLifetimeScope();
            builder.RegisterType<AccessTokenValidator>().As<IAccessTokenValidator>().InstancePerRootLifetimeScope();
            builder.RegisterType<AccessTokenConfiguration>().As<IAccessTokenConfiguration>().InstancePerRootLifetimeScope();

            // Unlike the others, this generator gets one instance per lifetime scope, not one
            // shared root instance.
            builder.RegisterType<OidcTokenGenerator>().As<IOidcTokenGenerator>().InstancePerLifetimeScope();
            builder.RegisterType<OidcTokenConfiguration>().As<IOidcTokenConfiguration>().InstancePerRootLifetimeScope();

            builder.RegisterType<OidcSubjectGenerator>().As<IOidcSubjectGenerator>().InstancePerRootLifetimeScope();
        }
    }
}
