/*
 * Registers the server's configuration readers and writers, the master-key encryption chain and
 * several feature settings types with the Autofac container. Most registrations use
 * InstancePerRootLifetimeScope, so every child scope shares the one instance built by the root
 * container. The exceptions are the IMasterKeyEncryption delegate, the authentication settings
 * provider and the upgrade-script encryption, which get a new instance per resolution. Key
 * material flows from the storage configuration, exposed as IMasterKey, into
 * StoredMasterKeyEncryption. It then passes through the changeable provider to the
 * IMasterKeyEncryption that consumers resolve.
 */
using Autofac;
using Autofac.Core;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.HostServices.Configuration;
using CalvaDor.Extensibility.HostServices.Infrastructure;

namespace Octopus.Core.Configuration
{
    public class ServerConfigurationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // One shared instance answers all three read-side interfaces, so the connection
            // string, master key and node name come from the same object.
            builder.RegisterType<CalvaDorStorageConfiguration>()
                .As<ISqlDatabaseConnectionStringConfiguration>()
                .As<IMasterKey>()
                .As<IServerNodeName>()
                .InstancePerRootLifetimeScope();

            // The writable counterparts are a separate type and a separate shared instance from
            // the read-side registration above.
            builder.RegisterType<OctopusWritableServerStorageConfiguration>()
                .As<IWritableSqlDatabaseConnectionStringConfiguration>()
                .As<IWritableMasterKeyConfiguration>()
                .As<IWritableServerNodeNameConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<DeploymentProcessConfiguration>().As<IDeploymentProcessConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<WritableDeploymentProcessConfiguration>()
                .As<IWritableDeploymentProcessConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<ListenPrefixesCertificateConfiguration>()
                .As<IListenPrefixesCertificateConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<WritableListenPrefixesCertificateConfiguration>()
                .As<IWritableListenPrefixesCertificateConfiguration>()
                .InstancePerRootLifetimeScope();

            // UsingConstructor pins Autofac to the constructor taking IMasterKey, which resolves
            // to the storage configuration registered above. The instance is exposed both as
            // itself and as IDerivableKey.
            builder.RegisterType<Octopus.Core.Security.MasterKey.StoredMasterKeyEncryption>()
                .UsingConstructor(typeof(IMasterKey))
                .AsSelf()
                .As<Octopus.Core.Security.MasterKey.IDerivableKey>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<Octopus.Core.Security.MasterKey.ChangeableMasterKeyEncryptionProvider>()
                .InstancePerRootLifetimeScope();

            // Registered per dependency, so every resolution calls GetMasterKeyEncryption on the
            // shared provider again rather than caching the first result.
            builder.Register(c => c.Resolve<Octopus.Core.Security.MasterKey.ChangeableMasterKeyEncryptionProvider>()
                .GetMasterKeyEncryption())
                .As<Octopus.Core.Security.MasterKey.IMasterKeyEncryption>()
                .InstancePerDependency();

            builder.RegisterType<Octopus.Core.Security.MasterKey.CookieKeyEncryption>()
                .As<Octopus.Core.Security.MasterKey.ICookieKeyEncryption>()
                .InstancePerRootLifetimeScope();

            // No lifetime is given, so Autofac's default of a new instance per resolution applies.
            builder.RegisterType<Octopus.Core.Security.MasterKey.UpgradeScriptEncryption>()
                .As<Octopus.Upgraders.IUpgradeScriptEncryption>();

            builder.RegisterType<CommunicationsConfiguration>()
                .As<ICommunicationsConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<WritableCommunicationsConfiguration>()
                .As<IWritableCommunicationsConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<BuiltInWorkerConfiguration>()
                .As<IBuiltInWorkerConfiguration>()
                .InstancePerRootLifetimeScope();

            // This and the authentication provider below both register
            // IConfigurationSettingsProvider. Resolving IEnumerable of it yields every
            // registration, while a single resolve gets the last one registered.
            builder.RegisterType<BuiltInWorkerConfigurationProvider>()
                .As<IWritableBuiltInWorkerConfiguration>()
                .As<CalvaDor.Extensibility.Extensions.Infrastructure.Configuration.IConfigurationSettingsProvider>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<GitCacheConfiguration>()
                .As<IGitCacheConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<ExternalFeedTriggersConfiguration>()
                .As<IExternalFeedTriggersConfiguration>()
                .InstancePerRootLifetimeScope();

            builder.RegisterType<AuthenticationConfigurationSettingsProvider>()
                .As<CalvaDor.Extensibility.Extensions.Infrastructure.Configuration.IConfigurationSettingsProvider>()
                .InstancePerDependency();

            builder.RegisterType<ArgoCDGatewayHealthCheckConfiguration>()
                .As<IArgoCDGatewayHealthCheckConfiguration>()
                .InstancePerRootLifetimeScope();
            
            builder.RegisterType<ArgoCDApplicationHealthySyncConfiguration>()
                .As<IArgoCDApplicationHealthySyncConfiguration>()
                .InstancePerRootLifetimeScope();
        }
    }
}
