/*
 * Autofac module that wires up the storage layer: the database initializers, deletion rules, user
 * and team stores, configuration stores, full-table caching and the relational store. The
 * initializers are each registered as their own type and then passed, in a fixed argument order,
 * into one StoreInitializer exposed as IStoreInitializer. The raw relational store is taken from a
 * single RelationalStoreFactory. The interfaces for a unit-of-work store are registered only to
 * throw an explanatory exception when resolved from this container. Lifetimes vary: some services
 * are single instances, one is per lifetime scope, and most stores and services get a new instance
 * per dependency.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using Autofac;
using Nevermore;
using Nevermore.Mapping;
using Newtonsoft.Json;
using Octopus.Core.Initialization;
using Octopus.Core.Initialization.BuiltIn;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence.Deletion;
using Octopus.Core.Persistence.Indexes;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.Repositories;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using Octopus.Core.WebPortal;
using Octopus.Core.Artifacts;
using Octopus.Core.Tasks;
using Octopus.Data.Storage.Configuration;
using Octopus.Data.Storage.User;
using Octopus.Extensibility.Actions.HostServices.Users;

namespace Octopus.Core.Modules
{
    public class StorageModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            //inject things into the constructors of any nevermore initializers
            base.Load(builder);

            // Each initializer is registered as its own concrete type so the StoreInitializer
            // factory below can resolve it by type. An initializer missing here would make that
            // resolution fail at runtime.
            builder.RegisterType<EnsureDatabaseUsesCaseInsensitiveCollationInitializer>().AsSelf();
            builder.RegisterType<EnsureMasterKeyIsConfiguredInitializer>().AsSelf();
            builder.RegisterType<OctopusCertificateInitializer>().AsSelf();
            builder.RegisterType<UpgradeAvailabilityInitializer>().AsSelf();
            builder.RegisterType<ScheduleConfigurationInitializer>().AsSelf();
            builder.RegisterType<BuiltInTeamInitializer>().AsSelf();
            builder.RegisterType<SmtpConfigurationInitializer>().AsSelf();
            builder.RegisterType<MaintenanceModeInitializer>().AsSelf();
            builder.RegisterType<UpgradeConfigurationInitializer>().AsSelf();
            builder.RegisterType<ArtifactStorageInitializer>().AsSelf();
            builder.RegisterType<ActivityLogStorageInitializer>().AsSelf();
            builder.RegisterType<DatabaseUpgradeInitializer>().AsSelf();
            builder.RegisterType<FeaturesConfigurationInitializer>().AsSelf();
            builder.RegisterType<LetsEncryptConfigurationInitializer>().AsSelf();
            builder.RegisterType<ServerConfigurationInitializer>().AsSelf();
            builder.RegisterType<PerformanceConfigurationInitializer>().AsSelf();
            builder.RegisterType<ExternalUserInitializer>().AsSelf();
            builder.RegisterType<ConfigurationInitializer>().AsSelf();
            builder.RegisterType<CalvaDorInstallationHistoryInitializer>().AsSelf();
            builder.RegisterType<WorkerInitializer>().AsSelf();

            // One shared finder. Its relationships are registered once, when the singleton is
            // first activated, and only this module's assembly is passed in for that.
            builder.RegisterType<DeletionDocumentUsageFinder>()
                .As<IDocumentUsageFinder>()
                .SingleInstance()
                .OnActivated(e => e.Instance.RegisterRelationships(typeof(StorageModule).Assembly));

            builder.RegisterType<OctopusModelDeletionRules>()
                .As<IDeletionRules>()
                .SingleInstance();

            // InstancePerLifetimeScope gives one finder per scope, shared by everything resolved
            // within that scope.
            builder.RegisterType<DeploymentTargetFinder>()
                .As<IDeploymentTargetFinder>()
                .InstancePerLifetimeScope();
            
            builder.RegisterType<MachineService>()
                .As<IMachineService>()
                .InstancePerDependency();

            builder.RegisterType<LogEncoder>() // Stateless so safe to register as a single instance
                .As<ILogEncoder>()
                .SingleInstance();

            builder.RegisterType<OctopusClusterService>()
                .As<IOctopusClusterService>()
                .SingleInstance();

            builder.RegisterType<LifecycleService>()
                .As<ILifecycleService>()
                .InstancePerDependency();

            builder.RegisterType<DeleteCommand>()
                .As<IDeleteCommand>()
                .SingleInstance();

            builder.RegisterType<AttachmentStore>()
                .As<IAttachmentStore>()
                .SingleInstance();

            // No lifetime is specified, so Autofac's default applies and a new store is created
            // for each dependency.
            builder.RegisterType<RelatedDocumentStore>()
                .As<Nevermore.RelatedDocuments.IRelatedDocumentStore>();

            // A single instance, so every component in this container shares one mutex object.
            builder.RegisterType<ThrottledClusterWideMutex>()
                .As<IClusterWideMutex>()
                .SingleInstance();

            builder.RegisterType<UserGroupCollator>()
                .As<IUserGroupCollator>()
                .InstancePerDependency();

            // One registration serves three interfaces. Because it is per-dependency, each
            // resolved interface gets its own UserStore instance rather than a shared one.
            builder.RegisterType<UserStore>()
                .As<IUserStore>()
                .As<CalvaDor.Extensibility.Authentication.HostServices.IUpdateableUserStore>()
                .As<IOctopusUserStore>()
                .InstancePerDependency();

            builder.RegisterType<UserQuerier>()
                .As<IUserQuerier>()
                .InstancePerDependency();

            builder.RegisterType<OctopusTeamRepository>()
                .As<IOctopusTeamRepository>()
                .InstancePerDependency();

            builder.RegisterType<TeamMembershipProvider>()
                .As<ITeamMembershipProvider>()
                .InstancePerDependency();

            builder.RegisterType<LetsEncryptChallengeRepository>()
                .As<ILetsEncryptChallengeRepository>()
                .SingleInstance();

            builder.RegisterType<RawConfigurationStore>()
                .As<IConfigurationStore>()
                .InstancePerDependency();

            builder.RegisterType<HomeDirectoryPathConverter>()
                .As<IHomeDirectoryPathConverter>()
                .InstancePerDependency();

            builder.RegisterType<ActivityLogConfigurationStore>()
                .As<IActivityLogConfigurationStore>()
                .SingleInstance();

            builder.RegisterType<ArtifactStorageConfigurationStore>()
                .As<IArtifactStorageConfigurationStore>()
                .SingleInstance();

            builder.RegisterType<WebPortalConfigurationDatabaseInitializer>()
                .As<CalvaDor.Extensibility.Extensions.Infrastructure.IExecuteWhenDatabaseInitializes>()
                .InstancePerDependency();

            // This lambda fixes the argument order StoreInitializer receives: the raw relational
            // store first, then the collation and master key initializers before the database
            // upgrade one. The registration order above has no effect on it. With no lifetime set,
            // each resolution of IStoreInitializer builds a fresh StoreInitializer with freshly
            // resolved initializers.
            builder.Register(c => new StoreInitializer(c.Resolve<IRawRelationalStore>(),
                c.Resolve<EnsureDatabaseUsesCaseInsensitiveCollationInitializer>(),
                c.Resolve<EnsureMasterKeyIsConfiguredInitializer>(),
                c.Resolve<DatabaseUpgradeInitializer>(),
                c.Resolve<MaintenanceModeInitializer>(),
                c.Resolve<BuiltInTeamInitializer>(),
                c.Resolve<OctopusCertificateInitializer>(),
                c.Resolve<UpgradeAvailabilityInitializer>(),
                c.Resolve<UpgradeConfigurationInitializer>(),
                c.Resolve<ScheduleConfigurationInitializer>(),
                c.Resolve<SmtpConfigurationInitializer>(),
                c.Resolve<ArtifactStorageInitializer>(),
                c.Resolve<ActivityLogStorageInitializer>(),
                c.Resolve<FeaturesConfigurationInitializer>(),
                c.Resolve<LetsEncryptConfigurationInitializer>(),
                c.Resolve<ServerConfigurationInitializer>(),
                c.Resolve<PerformanceConfigurationInitializer>(),
                c.Resolve<ExternalUserInitializer>(),
                c.Resolve<ConfigurationInitializer>(),
                c.Resolve<CalvaDorInstallationHistoryInitializer>(),
                c.Resolve<WorkerInitializer>()))
                .As<IStoreInitializer>();
            
            builder.RegisterType<SqlCommandFactory>().As<ISqlCommandFactory>().SingleInstance();
            builder.RegisterType<RelationalStoreFactory>().As<IRelationalStoreFactory>().SingleInstance();

            // The raw store is the factory's RelationalStore property. It is read once when first
            // resolved and then reused for the container's lifetime.
            builder.Register(c => c.Resolve<IRelationalStoreFactory>().RelationalStore)
                .As<IRawRelationalStore>()
                .SingleInstance();

            builder.RegisterType<LatestAndCountsFetcher>().As<ILatestAndCountsFetcher>();
            // The cache is layered. NonCloningFullTableCache is innermost and fetches through
            // ILatestAndCountsFetcher, RestrictedFullTableCache wraps it, and
            // CloningFullTableCache is the outer layer callers get. One chain is built and shared
            // as a singleton, so the fetcher it captures is resolved only once despite being
            // registered per dependency.
            builder.Register(c => new CloningFullTableCache(new RestrictedFullTableCache(new NonCloningFullTableCache(c.Resolve<ILatestAndCountsFetcher>()))))
                .As<IFullTableCache>()
                .SingleInstance();

            // Forwards three interfaces to whatever IOctopusRelationalTransaction the resolving
            // scope provides. The lambda runs on each resolution, so whether these share one
            // transaction depends on how IOctopusRelationalTransaction itself is registered.
            builder.Register(c => c.Resolve<IOctopusRelationalTransaction>())
                .As<IRelationalTransaction>()
                .As<IOctopusQueryExecutor>()
                .As<IQueryExecutor>();
            
            // Registered only so that resolving IRelationalStore fails with an explanatory
            // NotSupportedException instead of a generic missing-component error. The exception is
            // thrown at resolution time, not when the container is built.
            builder.Register<IRelationalStore>(_ =>
                {
                    throw new NotSupportedException("Tried to resolve an IRelationalStore, which is invalid. This is intentionally not registered anywhere because there are multiple implementations which behave differently, and it would otherwise be ambiguous and confusing as to which implementation your class would receive. Instead, you should depend on one of the more specific types, namely IOctopusRelationalStore or IRawRelationalStore");
                })
                .As<IRelationalStore>();

            // Same pattern for IOctopusRelationalStore: any resolution through this registration
            // throws. Per its message, a usable store is expected only inside child lifetime
            // scopes.
            builder.Register<IOctopusRelationalStore>(_ =>
                {
                    throw new NotSupportedException("Attempted to resolve an IOctopusRelationalStore from the global container, which is invalid. This type depends on certain contextual information related to a specific unit of work. Therefore it does not make sense to resolve this from the global container, which does not represent a unit of work, and does not have any 'context' (i.e. space or permissions context). This can only be resolved from within child lifetime scopes (eg within requests, scheduled tasks or server tasks). If you need to use a relational store from the global container, you may want to depend on an IRawRelationalStore instead.");
                })
                .As<IOctopusRelationalStore>();
            
            builder.RegisterType<RelationalMappingsFactory>().AsSelf().SingleInstance();
            // The mappings are computed once by GetMappings on the singleton factory and then
            // shared. The registered service type is whatever type GetMappings returns.
            builder
                .Register(c => c.Resolve<RelationalMappingsFactory>().GetMappings())
                .AsSelf()
                .SingleInstance();
            // ISchema and DatabaseUpgradeScriptDependencies have no lifetime set, so a new
            // instance is created on every resolution.
            builder.RegisterType<Schema>().As<ISchema>();
            
            builder.RegisterType<DatabaseUpgradeScriptDependencies>().AsSelf();
        }
    }
}
