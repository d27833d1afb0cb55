/*
 * Autofac module that wires the database persistence layer: per-scope transactions exposed as
 * query executors, a query context built from the current principal, DbContext providers, retry
 * and backoff policies, and the generic DatabaseDocumentStore registered under the "Database" key.
 * It then layers decorators onto IDocumentStore, each gated by a predicate so it wraps only the
 * database implementation, or, for process hydration, two specific process store types. The
 * AsyncLazy registration defers fetching an executor until it is first awaited.
 */
using System.Linq;
using Autofac;
using Autofac.Builder;
using Autofac.Features.Decorators;
using Octopus.Core.Infrastructure.DependencyInjection;
using Octopus.Core.Infrastructure.Persistence.RetryPolicies;
using Octopus.Core.Modules;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.Core.Tasks;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database;

public class DatabasePersistenceModule : Module
{
    /// <summary>
    /// Key for the keyed IDocumentStore&lt;,&gt; registration below.
    /// </summary>
    public const string ServiceName = "Database";

    /// <summary>
    /// Decorator predicate that is true only when the implementation being decorated is a closed
    /// DatabaseDocumentStore&lt;,&gt;, so these decorators skip other IDocumentStore
    /// implementations.
    /// </summary>
    static bool IsDatabaseDocumentStore(IDecoratorContext context)
    {
        return context.ImplementationType.IsClosedTypeOf(typeof(DatabaseDocumentStore<,>));
    }

    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<Cloner>()
            .As<ICloner>()
            .InstancePerRootLifetimeScope();

        // The transaction comes from the scope's IRelationalTransactionProvider and is exposed
        // under four executor interfaces. ExternallyOwned stops Autofac from disposing it when the
        // scope ends, and the guards reject resolution from root scopes and from the task scope.
        builder.Register<IOctopusRelationalTransaction>(c => c.Resolve<IRelationalTransactionProvider>().Get())
            .As<IOctopusRelationalTransaction>()
            .As<IOctopusQueryExecutor>()
            .As<IWriteQueryExecutor>()
            .As<IReadQueryExecutor>()
            .WatchForSuspiciousInstances()
            .MustNotBeResolvedFromRootScopes("This component type must only be resolved from a child scope.")
            .MustNotBeResolvedFromNamedScope(MatchingScopeLifetimeTags.OctopusTaskScope, "This component type must not be resolved from this named scope.")
            .ExternallyOwned();

        // Built once per lifetime scope from the scope's principal plus the system-runner and
        // system-admin principals, so stores resolved in one scope share a context.
        builder.Register<OctopusQueryContext>(ctx =>
                new OctopusQueryContext(
                    principal: ctx.Resolve<IOctopusPrincipalInternal>(),
                    spacePartitionsDefinition: ctx.Resolve<SpacePartitionsDefinition>(),
                    systemRunner: ctx.Resolve<IUnScopedPrincipalFactory>().SystemRunner(),
                    userWithAllPermissions: ctx.Resolve<IUnScopedPrincipalFactory>().SystemAdmin()))
            .As<IOctopusQueryContext>()
            .InstancePerLifetimeScope();

        // One registration serves both interfaces, so resolving either one in a scope goes through
        // the same component.
        builder.RegisterType<QueryExecutorProvider>()
            .As<IQueryExecutorProvider>()
            .As<IRelationalTransactionProvider>()
            .WatchForSuspiciousInstances()
            .InstancePerLifetimeScopeOnly();

        builder.RegisterType<OctopusDbContextProvider>()
            .As<IOctopusDbContextProvider>()
            .As<ICachedOctopusDbContextProvider>()
            .WatchForSuspiciousInstances()
            .ExternallyOwned()
            .InstancePerLifetimeScopeOnly();

        builder.Register(_ => new PersistenceConcurrencyLock())
            .As<IPersistenceConcurrencyLock>()
            .InstancePerLifetimeScope();

        // Registered keyed rather than as the default service, so only resolutions that ask for
        // the Database key receive this store.
        builder.RegisterGeneric(typeof(DatabaseDocumentStore<,>))
            .Keyed(ServiceName, typeof(IDocumentStore<,>))
            .InstancePerLifetimeScopeOnly();

        builder.RegisterType<HalfLifeBatchRetryPolicy>()
            .As<IBatchRetryPolicy>()
            .InstancePerRootLifetimeScope();

        builder.RegisterType<RetryForeverWithExponentialBackoffPolicy>()
            .As<IBackoffPolicy>()
            .InstancePerLifetimeScope();

        builder.RegisterType<ExecutorWithBackoffPolicy>()
            .As<IExecutorWithBackoffPolicy>()
            .InstancePerLifetimeScope();

        builder.RegisterModule<SlugProviderModule>();

        // Must come after the base store registration, since the decorators below wrap it.
        RegisterDocumentStoreDecorators(builder);

        builder.Register<AsyncLazy<IOctopusQueryExecutor>>(c =>
        {
            var lifetimeScope = c.Resolve<ILifetimeScope>();
            // The lifetime scope is captured when the lazy is created; the executor is fetched
            // from that scope's provider only when the value is first awaited.
            return new AsyncLazy<IOctopusQueryExecutor>(async ct => await lifetimeScope.Resolve<IQueryExecutorProvider>().GetAsync(ct));
        }).As<AsyncLazy<IOctopusQueryExecutor>>().InstancePerLifetimeScope();
    }

    /// <summary>
    /// Autofac applies decorators in registration order, so Slug sits innermost and AccessChecking
    /// wraps the rest; the process hydrator, when its predicate matches, is outermost.
    /// </summary>
    private static void RegisterDocumentStoreDecorators(ContainerBuilder builder)
    {
        builder.RegisterGenericDecorator(typeof(SlugDocumentStoreDecorator<,>), typeof(IDocumentStore<,>), IsDatabaseDocumentStore);

        // Full-table caching is added only when the document type implements
        // ICanBeFullTableCachedBase and the store is the database one.
        builder.RegisterGenericDecorator(
            typeof(FullTableCacheDocumentStoreDecorator<,>),
            typeof(IDocumentStore<,>),
            ctx => IsFullTableCacheTypeDocumentStore(ctx) && IsDatabaseDocumentStore(ctx)
        );

        builder.RegisterGenericDecorator(typeof(AuditingDocumentStoreDecorator<,>), typeof(IDocumentStore<,>), IsDatabaseDocumentStore);

        builder.RegisterGenericDecorator(typeof(DeleteRelatedDocumentsDocumentStoreDecorator<,>), typeof(IDocumentStore<,>), IsDatabaseDocumentStore);

        builder.RegisterGenericDecorator(typeof(VetoDocumentStoreDecorator<,>), typeof(IDocumentStore<,>), IsDatabaseDocumentStore);
        
        builder.RegisterGenericDecorator(
            typeof(AccessCheckingDocumentStoreDecorator<,>),
            typeof(IDocumentStore<,>),
            IsDatabaseDocumentStore);

        // Uses a different predicate from the others: it matches on exact process store types, not
        // on DatabaseDocumentStore.
        builder.RegisterGenericDecorator(typeof(ProcessTemplateVersionHydratorDecorator<,>), 
            typeof(IDocumentStore<,>), 
            IsProcessDocumentStore);
    }
    
    private static bool IsProcessDocumentStore(IDecoratorContext context)
    {
        // Exact type equality against the two DocumentStore closures, so subclasses and other
        // closures do not match.
        return new[] { typeof(DocumentStore<DeploymentProcess, DeploymentProcessIdentifier>), typeof(DocumentStore<RunbookProcess, RunbookProcessIdentifier>) }.Contains(context.ImplementationType);
    }

    static bool IsFullTableCacheTypeDocumentStore(IDecoratorContext context)
    {

        // Matches only implementations with exactly two generic arguments and tests the first, the
        // document type; for DocumentStore<DeploymentProcess, DeploymentProcessIdentifier> it
        // checks DeploymentProcess. Non-generic types yield false.
        return context.ImplementationType.GenericTypeArguments is [var type, _] && typeof(ICanBeFullTableCachedBase).IsAssignableFrom(type);
    }
}
