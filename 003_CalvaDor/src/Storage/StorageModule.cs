/*
 * Wires the storage layer into an Autofac container: migrations and first-run seeders by assembly
 * scanning, each store initializer as its own concrete type, a StoreInitializer fed an explicit
 * array of them, and the store and session. The document store comes from the single
 * IStorageEngine instance and is shared as a singleton. Each lifetime scope gets its own session
 * on that store, so resolving a session or an IStoreInitializer first requires the engine to have
 * produced its store.
 */
using System.Net;
using Autofac;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using CalvaDor.Storage.Initialization;
using CalvaDor.Storage.Initialization.BuiltIn;
using Raven.Client;
using Raven.Client.Document;

namespace CalvaDor.Storage
{
    public class StorageModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Migrations
            builder.RegisterAssemblyTypes(typeof (IMigration).Assembly).As<IMigration>();

            // Built-in data has to be seeded
            builder.RegisterAssemblyTypes(ThisAssembly).As<IFirstRunInitializer>();

            // Initializers
            builder.RegisterType<Migrator>().As<IMigrator>().SingleInstance();
            builder.RegisterType<OctopusCertificateInitializer>().AsSelf();
            builder.RegisterType<LifecycleInitializer>().AsSelf();
            builder.RegisterType<AzureCertificateInitializer>().AsSelf();
            builder.RegisterType<UpgradeAvailabilityInitializer>().AsSelf();
            builder.RegisterType<BuiltInTeamInitializer>().AsSelf();
            builder.RegisterType<BackupConfigurationInitializer>().AsSelf();
            builder.RegisterType<SmtpConfigurationInitializer>().AsSelf();
            builder.RegisterType<ProjectGroupInitializer>().AsSelf();
            builder.RegisterType<GuestUserInitializer>().AsSelf();
            builder.RegisterType<IndexInitializer>().AsSelf();
            builder.RegisterType<BuiltInFeedInitializer>().AsSelf();
            builder.RegisterType<MigrationInitializer>().AsSelf();


            // The array order here, not the registration order above, is the order in which
            // StoreInitializer runs them; for example GuestUserInitializer runs before
            // IndexInitializer, and ProjectGroupInitializer after it. No SingleInstance is given,
            // so Autofac's default of a new instance per resolve applies.
            builder.Register(c => new StoreInitializer(
                c.Resolve<IDocumentStore>(),
                new IInitializeDocumentStore[]
                {
                    c.Resolve<OctopusCertificateInitializer>(),
                    c.Resolve<LifecycleInitializer>(),
                    c.Resolve<AzureCertificateInitializer>(),
                    c.Resolve<UpgradeAvailabilityInitializer>(),
                    c.Resolve<BuiltInTeamInitializer>(),
                    c.Resolve<BackupConfigurationInitializer>(),
                    c.Resolve<SmtpConfigurationInitializer>(),
                    c.Resolve<GuestUserInitializer>(),
                    c.Resolve<IndexInitializer>(),
                    c.Resolve<ProjectGroupInitializer>(),
                    c.Resolve<BuiltInFeedInitializer>(),
                    c.Resolve<MigrationInitializer>()
                })
            ).As<IStoreInitializer>();
            builder.RegisterType<StorageEngine>().As<IStorageEngine>().SingleInstance();

            // The store is not built here; it is whatever the singleton engine exposes, so every
            // consumer shares the engine's store.
            builder.Register(c =>
                {
                    var ctx = c.Resolve<IStorageEngine>();
                    return ctx.Store;
                })
                .As<IDocumentStore>()
                .SingleInstance();

            // One session per lifetime scope, opened with the process's default network
            // credentials, so components resolved in the same scope share one unit of work.
            builder.Register(c =>
                {
                    var ds = c.Resolve<IDocumentStore>();
                    return ds.SafeOpenSession(new OpenSessionOptions
                    {
                        Credentials = CredentialCache.DefaultNetworkCredentials
                    });
                })
                .As<IDocumentSession>()
                .InstancePerLifetimeScope();
        }
    }
}
