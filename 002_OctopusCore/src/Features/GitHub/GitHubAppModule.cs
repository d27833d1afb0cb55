/*
 * An Autofac module that registers the GitHub App feature's services against their interfaces. The
 * connection services are registered as open generics, so any closed form of an interface resolves
 * to the matching implementation. Most services use the InstancePerLifetimeScopeOnly extension.
 * The two caches use Autofac's plain InstancePerLifetimeScope. The app client is created fresh for
 * every resolution.
 */
using Autofac;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Modules;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // Keeps any registrations made by the base Module before the GitHub ones are added.
        base.Load(builder);

        // ConnectionService
        builder.RegisterGeneric(typeof(GitHubAppConnectionTokenService<>))
            .As(typeof(IGitHubAppConnectionTokenService<>))
            .InstancePerLifetimeScopeOnly();

        // With an open generic, resolving ICreateGitHubAppConnectionService<T> builds
        // CreateGitHubAppConnectionService<T> with the same T. No registration is needed for each
        // type argument.
        builder.RegisterGeneric(typeof(CreateGitHubAppConnectionService<>))
            .As(typeof(ICreateGitHubAppConnectionService<>))
            .InstancePerLifetimeScopeOnly();

        builder.RegisterGeneric(typeof(ModifyGitHubAppConnectionService<>))
            .As(typeof(IModifyGitHubAppConnectionService<>))
            .InstancePerLifetimeScopeOnly();

        builder.RegisterGeneric(typeof(RecoverGitHubAppConnectionService<>))
            .As(typeof(IRecoverGitHubAppConnectionService<>))
            .InstancePerLifetimeScopeOnly();

        builder.RegisterGeneric(typeof(GetGitHubAppConnectionByIdService<>))
            .As(typeof(IGetGitHubAppConnectionByIdService<>))
            .InstancePerLifetimeScopeOnly();

        builder.RegisterGeneric(typeof(DeleteGitHubAppConnectionByIdService<>))
            .As(typeof(IDeleteGitHubAppConnectionByIdService<>))
            .InstancePerLifetimeScopeOnly();

        builder.RegisterGeneric(typeof(RefreshGitHubAppConnectionByIdService<>))
            .As(typeof(IRefreshGitHubAppConnectionByIdService<>))
            .InstancePerLifetimeScopeOnly();

        // App registration
        builder.RegisterType<GitHubAppRegistrationService>().As<IGitHubAppRegistrationService>()
            .InstancePerLifetimeScopeOnly();
        // The app registration service, app service and configuration repository share one
        // instance per scope, so consumers within a scope see the same object.
        builder.RegisterType<GitHubAppService>().As<IGitHubAppService>()
            .InstancePerLifetimeScopeOnly();

        builder.RegisterType<GitHubAppConfigurationRepository>().As<IGitHubAppConfigurationRepository>()
            .InstancePerLifetimeScopeOnly();

        // Caches
        builder.RegisterType<GitHubAccountCacheService>().As<IGitHubAccountCacheService>().InstancePerLifetimeScope();
        // Unlike their neighbours, the cache services use the standard InstancePerLifetimeScope
        // rather than the Only variant.
        builder.RegisterType<GitHubRepositoryCacheService>().As<IGitHubRepositoryCacheService>()
            .InstancePerLifetimeScope();

        // Settings
        builder.RegisterType<GitHubAppSettings>().As<IGitHubAppSettings>().InstancePerLifetimeScopeOnly();
        // The token exchange and user token services are registered with the same scoping as the
        // settings.
        builder.RegisterType<ExchangeAccessCodeForTokenService>().As<IExchangeAccessCodeForTokenService>()
            .InstancePerLifetimeScopeOnly();

        builder.RegisterType<GitHubAppUserTokenService>().As<IGitHubAppUserTokenService>()
            .InstancePerLifetimeScopeOnly();

        builder.RegisterType<GitHubWebAppClientProvider>().As<IGitHubWebAppClientProvider>()
            .InstancePerLifetimeScopeOnly();

        // InstancePerDependency gives each consumer its own GitHubAppClient, so no client instance
        // is shared, even within one scope.
        builder.RegisterType<GitHubAppClient>().As<IGitHubAppClient>().InstancePerDependency();
        builder.RegisterType<GitHubAppHttp>().As<IGitHubAppHttp>().InstancePerLifetimeScopeOnly();
        // The client factory, HTTP wrapper and auth token generator are each shared within a
        // scope.
        builder.RegisterType<GitHubClientFactory>().As<IGitHubClientFactory>().InstancePerLifetimeScopeOnly();
        builder.RegisterType<GitHubAppAuthTokenGenerator>().As<IGitHubAppAuthTokenGenerator>()
            .InstancePerLifetimeScopeOnly();
        builder.RegisterType<GitHubAppAuthTokenConfiguration>().As<IGitHubAppAuthTokenConfiguration>()
            .InstancePerLifetimeScopeOnly();
    }
}
