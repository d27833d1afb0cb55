/*
 * Registers the relational storage services with an Autofac container: telemetry, the raw store,
 * key, id and table name allocation, JSON serialization settings, connection string providers,
 * schema, full-table caching and store initialization. Most shared services use
 * InstancePerRootLifetimeScope, so one instance serves the root scope and every child scope.
 * Registrations without a lifetime call get Autofac's default of a new instance per resolve. Types
 * found by AppDomainScanner are added as database initialization hooks and as store initializers.
 * RegisterRelationalStoreServices is public and static so its serialization and allocation set can
 * also be put on a builder without the rest of Load.
 */
using Autofac;
using Autofac.Core;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.AssemblyScanning;
using Octopus.Core.Initialization;
using Octopus.Core.Model;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.RelationalStorage.Diagnostics;
using CalvaDor.Extensibility.Extensions.Infrastructure;
using Octopus.Upgraders;
using Serilog;
using ILatestAndCountsFetcher = Octopus.Core.RelationalStorage.Caching.ILatestAndCountsFetcher;
using LatestAndCountsFetcher = Octopus.Core.RelationalStorage.Caching.LatestAndCountsFetcher;

namespace Octopus.Core.Persistence.Database;

public class RelationalStoreModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<TransactionPerformanceTelemetry>().As<ITransactionTelemetry>().InstancePerRootLifetimeScope();
        builder.RegisterType<RawRelationalStore>().As<IRawRelationalStore>().InstancePerRootLifetimeScope();
        builder.RegisterType<DocumentPrefixProvider>().As<IDocumentPrefixProvider>().InstancePerLifetimeScope();

        // Every non-abstract scanned type implementing IExecuteWhenDatabaseInitializes is exposed
        // under all its interfaces, so the whole set can be resolved as an enumerable, and each
        // resolve creates new instances.
        builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IExecuteWhenDatabaseInitializes>()).ToArray())
            .AsImplementedInterfaces()
            .InstancePerDependency();

        builder.RegisterType<SqlConnectionStringProvider>().As<ISqlConnectionStringProvider>();
        builder.RegisterType<SqlConnectionMaxPoolSizeProvider>().As<ISqlConnectionMaxPoolSizeProvider>();

        // Store initializer types are registered only as their concrete classes, not as
        // IInitializeRelationalStore, so they must be resolved by class.
        builder.RegisterTypes(AppDomainScanner.NonAbstractOctopusTypes.Where(t => t.IsAssignableTo<IInitializeRelationalStore>()).ToArray())
            .AsSelf();
        builder.RegisterType<StoreInitializer>().As<IStoreInitializer>();

        RegisterRelationalStoreServices(builder);

        builder.RegisterType<LatestAndCountsFetcher>().As<ILatestAndCountsFetcher>();

        builder.RegisterType<FetchDataForTheFullTableCacheUsingDataVersionDiff>().As<IFetchDataForTheFullTableCache>().InstancePerRootLifetimeScope();
        // Built by hand so the logger handed in carries RawFullTableCache as its source context,
        // while the fetcher and data source come from the same container.
        builder.Register(c =>
        {
            var logger = c.Resolve<ILogger>().ForContext<RawFullTableCache>();
            return new RawFullTableCache(c.Resolve<ILatestAndCountsFetcher>(), c.Resolve<IFetchDataForTheFullTableCache>(), logger);
        })
            .As<IRawFullTableCache>()
            .InstancePerRootLifetimeScope();

        builder
            .RegisterType<FullTableCache>()
            .Keyed<IFullTableCache>(nameof(FullTableCache))
            .InstancePerRootLifetimeScope();

        // The string key must equal nameof(FullTableCache) above. RestrictedFullTableCache
        // receives that keyed instance as its IFullTableCache argument and is itself the default
        // IFullTableCache, so an unkeyed resolve returns the restricted one.
        builder
            .RegisterType<RestrictedFullTableCache>()
            .WithParameter(ResolvedParameter.ForKeyed<IFullTableCache>("FullTableCache"))
            .Keyed<IFullTableCache>(nameof(RestrictedFullTableCache))
            .As<IFullTableCache>()
            .InstancePerRootLifetimeScope();

        builder.RegisterType<Schema>().As<ISchema>();

        builder.RegisterType<DatabaseUpgradeScriptDependencies>().AsSelf();
        builder.RegisterType<Util.HomeDirectoryPathConverter>().As<Util.IHomeDirectoryPathConverter>().InstancePerDependency();

        // Registered twice so both the class and IIdExistenceChecker resolve, and with no lifetime
        // call each resolve gives a new instance.
        builder.RegisterType<IdExistenceChecker>().AsSelf().As<IIdExistenceChecker>();
    }

    public static void RegisterRelationalStoreServices(ContainerBuilder builder)
    {
        builder.RegisterType<OctopusKeyAllocator>().As<IOctopusKeyAllocator>().InstancePerRootLifetimeScope();
        builder.RegisterType<TableNameProvider>().As<ITableNameProvider>().InstancePerRootLifetimeScope();
        builder.RegisterType<IdAllocator>().As<IIdAllocator>().InstancePerRootLifetimeScope();
        builder.RegisterType<RelationalStorageSerializationConvertersRegistry>().As<IRelationalStorageSerializationConvertersRegistry>().InstancePerRootLifetimeScope();
        builder.RegisterType<CommonRelationalStorageSerializerConvertersProvider>().As<IRelationalStorageSerializationConvertersProvider>().InstancePerRootLifetimeScope();
        builder.RegisterType<RelationalStorageSerializerSettingsInitializer>().As<IRelationalStorageSerializerSettingsInitializer>().InstancePerRootLifetimeScope();
        builder.RegisterType<RelationalStorageJsonSerializerSettings>().As<IRelationalStorageJsonSerializerSettings>().InstancePerRootLifetimeScope();
        builder.RegisterType<TypesInDatabaseSniffingTraceWriter>().As<ITraceWriter>().InstancePerDependency();
        builder.RegisterType<TypesInDatabaseTelemetryRecorder>().As<ITypesInDatabaseRecorder>().InstancePerDependency();
    }
}
