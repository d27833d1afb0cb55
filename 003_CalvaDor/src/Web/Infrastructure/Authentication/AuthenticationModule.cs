using Autofac;
using Octopus.Core.Authentication;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    /// <summary>
    /// Registers the request authenticators that UserAuthenticator tries in turn, the session
    /// service that issues and checks auth cookies, the shared auth cache and the failed-attempt
    /// trackers.
    /// </summary>
    public class AuthenticationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<UserAuthenticator>().As<IUserAuthenticator>().InstancePerLifetimeScope();

            builder.RegisterType<ApiKeyLocator>().As<IApiKeyLocator>().InstancePerLifetimeScope();
            builder.RegisterType<ApiKeyRequestAuthenticator>().As<IApiKeyRequestAuthenticator>().InstancePerLifetimeScope();
            builder.RegisterType<AccessTokenRequestAuthenticator>().As<IAccessTokenRequestAuthenticator>().InstancePerLifetimeScope();
            builder.RegisterType<ExternalPrincipalRequestAuthenticator>().As<IExternalPrincipalRequestAuthenticator>().InstancePerLifetimeScope();
            builder.RegisterType<AuthCookieRequestAuthenticator>().As<IAuthCookieRequestAuthenticator>().InstancePerLifetimeScope();

            builder.RegisterType<UserSessionService>().As<IUserSessionService>().As<IAuthCookieCreator>().InstancePerLifetimeScope();

            // The cache keeps its own record of the keys it added, so one instance serves the
            // whole container.
            builder.RegisterType<WebAuthCache>().As<IWebAuthCache>().As<IAuthCache>().InstancePerRootLifetimeScope();

            // The trackers hold failed attempts and bans in memory; a ban only holds while the
            // same instance is used.
            builder.RegisterType<FailedApiKeyAuthenticationAttemptTracker>().As<IFailedApiKeyAuthenticationAttemptTracker>().InstancePerRootLifetimeScope();
            builder.RegisterType<FailedAccessTokenAuthenticationAttemptTracker>().As<IFailedAccessTokenAuthenticationAttemptTracker>().InstancePerRootLifetimeScope();
            builder.RegisterType<FailedUsernamePasswordAuthenticationAttemptTracker>().As<Extensibility.Authentication.HostServices.IInvalidLoginTracker>().InstancePerRootLifetimeScope();
        }
    }
}
