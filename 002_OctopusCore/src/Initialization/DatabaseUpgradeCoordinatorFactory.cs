/*
 * Builds a private Autofac container that holds only what a database upgrade needs: connection
 * string settings, logging, time, licensing, upgrade preconditions, the upgrader, index
 * maintenance and mutexes. A DatabaseUpgradeCoordinator is then created by hand from services
 * resolved out of a root lifetime scope. The coordinator, that scope and the container are
 * returned together inside a facade. The facade forwards IsUpgradeRequired, Upgrade and FastInit,
 * and it releases the scope and then the container when it is disposed. The caller owns the facade
 * and must dispose it; once disposed, each forwarded call throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.MaintenanceOperations;
using Octopus.Core.Infrastructure.ResolutionTracking;
using Octopus.Core.Infrastructure.SqlMaintenance;
using Octopus.Core.Infrastructure.Time;
using Octopus.Core.Initialization.BuiltIn;
using Octopus.Core.Orchestration.Logging;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Indexes;
using Octopus.Core.Threading;
using Octopus.Shared.Time;
using Octopus.Upgraders;
using Serilog;

namespace Octopus.Core.Initialization
{
    public class DatabaseUpgradeCoordinatorFactory
    {
        /// <summary>
        /// Wraps the script dependencies in DatabaseUpgradeScripts and keeps all of Build's
        /// defaults: the ambient logger, precondition checks on, and index maintenance decided by
        /// IndexMaintenanceConfiguration.
        /// </summary>
        public static DisposableDatabaseUpgradeCoordinatorFacade BuildDefault(
            string connectionString,
            DatabaseUpgradeScriptDependencies upgradeScriptDependencies) =>
            Build(
                connectionString,
                new DatabaseUpgradeScripts(upgradeScriptDependencies));

        /// <summary>
        /// If customLogger is null, the global Serilog logger is used with this factory as its
        /// context. If usePreconditionChecks is false, the preconditions stay registered but the
        /// coordinator is given an empty list. If indexMaintenanceEnabled is null,
        /// IndexMaintenanceConfiguration.IsEnabled() decides whether index maintenance runs.
        /// </summary>
        public static DisposableDatabaseUpgradeCoordinatorFacade Build(
            string connectionString,
            IDatabaseUpgradeScripts upgradeScripts,
            ILogger? customLogger = null,
            bool usePreconditionChecks = true,
            bool? indexMaintenanceEnabled = null)
        {
            var containerBuilder = new ContainerBuilder();
            // The raw string is exposed only through ISqlDatabaseConnectionStringConfiguration,
            // and SqlConnectionStringProvider reads it from there.
            containerBuilder
                .Register(_ => new DatabaseConnectionStringConfiguration(connectionString))
                .As<ISqlDatabaseConnectionStringConfiguration>()
                .InstancePerRootLifetimeScope();

            containerBuilder.RegisterType<SqlConnectionStringProvider>().As<ISqlConnectionStringProvider>();
            containerBuilder.RegisterType<SqlConnectionMaxPoolSizeProvider>().As<ISqlConnectionMaxPoolSizeProvider>();
            containerBuilder.RegisterModule<RawSqlQueryExecutorModule>();

            // Log, and TimeProvider etc are expected to be registered in the container.
            containerBuilder
                .Register(_ => customLogger ?? Log.Logger.ForContext<DatabaseUpgradeCoordinatorFactory>())
                .As<ILogger>()
                .ExternallyOwned()
                .InstancePerRootLifetimeScope();
            containerBuilder.RegisterModule<LegacySystemLogModule>();
            containerBuilder.RegisterModule<TimeModule>();
            containerBuilder.RegisterModule<NodaTimeModule>();

            // Four preconditions are registered under IDatabaseUpgradePreCondition, and all of
            // them are resolved together as an IEnumerable when the coordinator is built.
            containerBuilder
                .RegisterType<SqlSeverVersionCompatibilityDatabaseUpgradePreCondition>()
                .As<IDatabaseUpgradePreCondition>()
                .InstancePerRootLifetimeScope();
            containerBuilder.RegisterModule<LicensingModule>();
            containerBuilder
                .RegisterType<LicenseComplianceDatabaseUpgradePreCondition>()
                .As<IDatabaseUpgradePreCondition>()
                .InstancePerRootLifetimeScope();
            containerBuilder
                .RegisterType<ConsistentCollationDatabaseUpgradePreCondition>()
                .As<IDatabaseUpgradePreCondition>()
                .InstancePerRootLifetimeScope();
            containerBuilder
                .RegisterType<IndexMaintainer>()
                .AsSelf()
                .InstancePerRootLifetimeScope();
            containerBuilder
                .RegisterType<WarnAboutUnexpectedIndexesDatabaseUpgradePreCondition>()
                .As<IDatabaseUpgradePreCondition>()
                .InstancePerRootLifetimeScope();

            containerBuilder.RegisterModule<UpgradersModule>();
            // A lambda is used because the upgrader needs a plain connection string from the
            // provider and the upgradeScripts instance passed to Build, and the container cannot
            // supply either by itself.
            containerBuilder.Register(cc => new DatabaseUpgrader(
                    cc.Resolve<ISqlConnectionStringProvider>().GetConnectionString(),
                    upgradeScripts,
                    cc.Resolve<SchemaVersionsValidator>(),
                    cc.Resolve<ILogger>()
                ))
                .AsSelf()
                .InstancePerRootLifetimeScope();
            RelationalStoreModule.RegisterRelationalStoreServices(containerBuilder);
            // Registrations without InstancePerRootLifetimeScope use Autofac's default, so each
            // resolution creates a new instance.
            containerBuilder
                .RegisterType<DatabaseUpgradeIndexMaintainer>()
                .As<IDatabaseUpgradeIndexMaintainer>();
            containerBuilder
                .RegisterType<SqlMaintenanceQueries>()
                .As<ISqlMaintenanceQueries>();
            containerBuilder
                .RegisterType<IndexesToRebuildRepository>()
                .As<IIndexesToRebuildRepository>();
            containerBuilder
                .RegisterType<IndexMaintenanceConfiguration>()
                .As<IIndexMaintenanceConfiguration>()
                .InstancePerRootLifetimeScope();

            containerBuilder
                .RegisterType<NodeWideNamedMutexProvider>()
                .As<INodeWideNamedMutexProvider>()
                .InstancePerRootLifetimeScope();
            containerBuilder
                .RegisterType<NonThrottledClusterWideMutex>()
                .As<INonThrottledClusterWideMutex>()
                .InstancePerRootLifetimeScope();

            // Each Build call creates a new Guid, so containers from separate calls carry
            // different provenance values.
            containerBuilder
                .Register(_ => new ContainerProvenance(typeof(DisposableDatabaseUpgradeCoordinatorFacade), Guid.NewGuid()))
                .InstancePerRootLifetimeScope();

            // The container and the root scope taken from it are handed to the facade, which
            // disposes both; nothing here disposes them.
            var upgradeContainer = containerBuilder.Build();

            var lifetimeScope = upgradeContainer.BeginRootLifetimeScope();

            // Created directly rather than resolved, and consulted only when
            // indexMaintenanceEnabled is null.
            var indexMaintenanceConfiguration = new IndexMaintenanceConfiguration();

            // The coordinator is constructed by hand instead of registered, so Build's arguments
            // can choose which preconditions it gets and whether index maintenance is on.
            var coordinator = new DatabaseUpgradeCoordinator(
                lifetimeScope.Resolve<ILogger>(),
                lifetimeScope.Resolve<ISqlConnectionStringProvider>(),
                usePreconditionChecks
                    ? lifetimeScope.Resolve<IEnumerable<IDatabaseUpgradePreCondition>>()
                    : Enumerable.Empty<IDatabaseUpgradePreCondition>(),
                lifetimeScope.Resolve<DatabaseUpgrader>(),
                lifetimeScope.Resolve<IDatabaseUpgradeIndexMaintainer>(),
                indexMaintenanceEnabled ?? indexMaintenanceConfiguration.IsEnabled(),
                lifetimeScope.Resolve<INonThrottledClusterWideMutex>()
            );

            return new DisposableDatabaseUpgradeCoordinatorFacade(
                coordinator,
                lifetimeScope,
                upgradeContainer
            );
        }

        /// <summary>
        /// Adapts the connection string passed to Build to the configuration interface the SQL
        /// services expect.
        /// </summary>
        class DatabaseConnectionStringConfiguration : ISqlDatabaseConnectionStringConfiguration
        {
            public DatabaseConnectionStringConfiguration(string connectionString)
            {
                this.ExternalDatabaseConnectionString = connectionString;
            }
            public string ExternalDatabaseConnectionString { get; }
        }

        /// <summary>
        /// Ties the lifetime of the resolved services to one disposable object, so every service
        /// behind the coordinator stays alive exactly as long as the facade does.
        /// </summary>
        public class DisposableDatabaseUpgradeCoordinatorFacade : IDisposable, IDatabaseUpgradeCoordinator
        {
            private readonly IDatabaseUpgradeCoordinator databaseUpgradeCoordinator;
            private readonly ILifetimeScope builtFromLifetimeScope;
            private readonly IContainer builtFromContainer;
            private bool disposed;

            public DisposableDatabaseUpgradeCoordinatorFacade(IDatabaseUpgradeCoordinator databaseUpgradeCoordinator, ILifetimeScope builtFromLifetimeScope, IContainer builtFromContainer)
            {
                this.databaseUpgradeCoordinator = databaseUpgradeCoordinator;
                this.builtFromLifetimeScope = builtFromLifetimeScope;
                this.builtFromContainer = builtFromContainer;
            }
            /// <summary>
            /// The flag is set first so later calls fail fast. The child scope is disposed before
            /// the container it came from. The logger is registered as ExternallyOwned, so a custom
            /// or global logger survives this call.
            /// </summary>
            public void Dispose()
            {
                disposed = true;
                builtFromLifetimeScope.Dispose();
                builtFromContainer.Dispose();
            }

            /// <summary>
            /// Every public operation calls this first, so nothing reaches the coordinator once its
            /// services have been torn down.
            /// </summary>
            private void AssertNotDisposed()
            {
                if (disposed || builtFromContainer == null)
                {
                    throw new ObjectDisposedException($"This {nameof(DisposableDatabaseUpgradeCoordinatorFacade)} has been disposed. Please create a new instance and use that instead.");
                }
            }

            /// <summary>
            /// This method, Upgrade and FastInit check disposal and then forward to the wrapped
            /// coordinator without changing arguments or results.
            /// </summary>
            public bool IsUpgradeRequired()
            {
                AssertNotDisposed();
                return databaseUpgradeCoordinator.IsUpgradeRequired();
            }

            public DatabaseUpgradeResult Upgrade(CancellationToken cancellationToken = default)
            {
                AssertNotDisposed();
                return databaseUpgradeCoordinator.Upgrade(cancellationToken);
            }

            public void FastInit(CancellationToken cancellationToken = default)
            {
                AssertNotDisposed();
                databaseUpgradeCoordinator.FastInit(cancellationToken);
            }
        }
    }
}
