/*
 * Registers the SMTP services with Autofac. ISmtpClient gets a new wrapper per dependency, and its
 * implementation is picked once, when the module loads. The OAuth and OIDC token generators and
 * their factory are each shared as one instance per root lifetime scope.
 */
using Autofac;
using Octopus.Core.Orca;

namespace Octopus.Core.Util.SmtpClient;

public class SmtpClientModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // The toggle is read only while the container is built, so a later change takes effect
        // only in a newly built container.
        if (new UseOrcaProxyFeatureToggle().IsEnabled)
            builder.RegisterType<OrcaSmtpClientWrapper>().As<ISmtpClient>().InstancePerDependency();
        else
            builder.RegisterType<SmtpClientWrapper>().As<ISmtpClient>().InstancePerDependency();

        builder.RegisterType<GoogleOAuthTokenGenerator>().InstancePerRootLifetimeScope();
        builder.RegisterType<AzureOAuthTokenGenerator>().InstancePerRootLifetimeScope();
        builder.RegisterType<Authentication.OidcTokenGenerator>().As<Authentication.IOidcTokenGenerator>().InstancePerRootLifetimeScope();
        builder.RegisterType<OAuthTokenGeneratorFactory>().InstancePerRootLifetimeScope();
    }
}
