/*
 * Registers the signing services with Autofac. Every service except the rotator is a single
 * instance per root lifetime scope, shared by all resolutions.
 */
using Autofac;

namespace Octopus.Core.Infrastructure.Signing
{
    public class SigningModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            
            builder.RegisterType<RsaSigningKeyCreator>()
                .As<ISigningKeyCreator>()
                .InstancePerRootLifetimeScope();

            // One registration serves both converter interfaces, so both resolve to the same
            // instance.
            builder.RegisterType<RsaSigningKeyConverter>()
                .As<IPrivateSigningKeyConverter>()
                .As<IPublicSigningKeyConverter>()
                .InstancePerRootLifetimeScope();
            
            builder.RegisterType<SigningKeyInitializer>()
                .As<ISigningKeyInitializer>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<SigningKeyCache>()
                .As<ISigningKeyCache>()
                .InstancePerRootLifetimeScope();
            
            // Each resolution gets a new rotator. It holds only injected services.
            builder.RegisterType<SigningKeyRotator>()
                .As<ISigningKeyRotator>()
                .InstancePerDependency();
            
            builder.RegisterType<IssuerOpenIdConnectConfigurationProvider>()
                .As<IIssuerOpenIdConnectConfigurationProvider>()
                .InstancePerRootLifetimeScope();
            
            // Registering as all implemented interfaces makes the writeable interface and
            // IConfigurationRetriever share one instance. Configurations added through the
            // writeable interface are then returned to consumers of the retriever.
            builder.RegisterType<WriteableOpenIdConnectConfigurationRetriever>()
                .AsImplementedInterfaces()
                .InstancePerRootLifetimeScope();
        }
    }
}
