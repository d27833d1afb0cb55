/*
 * Extension methods that attach custom EF Core options extensions to a DbContextOptionsBuilder:
 * master-key encryption, JSON conversion, last-modified bumping, container-keyed model caching,
 * DbContext tracking, tiny types and reference collections. Each builds its extension, registers
 * it with AddOrUpdateExtension and returns the same builder for chaining.
 * DbContextTrackingExtension puts its tracker and optional telemetry into EF's internal service
 * provider. EntityEntryExtensionMethods walk an aggregate from its root across eager-loaded
 * navigations, collecting each reachable entry once, and can force change detection over that
 * whole graph.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Octopus.Core.Persistence.Database.Extensions.ReferenceCollections;
using Octopus.Core.Persistence.Database.Extensions.TinyTypes;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Diagnostics;
using Octopus.Core.Security.MasterKey;
using Octopus.Time;

namespace Octopus.Core.Persistence.Database.EntityFramework
{
    public static class DbContextOptionsBuilderExtensionMethods
    {
        public static DbContextOptionsBuilder<TContext> UseMasterKeyEncryption<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, IMasterKeyEncryption masterKeyEncryption) where TContext : DbContext
        {
            // Unlike the other methods, this one starts from GetOrCreate rather than a new
            // instance, then sets the encryption on it before AddOrUpdateExtension stores it.
            var extension = MasterKeyEncryptionOptionsExtension.GetOrCreate(optionsBuilder);
            extension.MasterKeyEncryption = masterKeyEncryption;

            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
            return optionsBuilder;
        }

        public static DbContextOptionsBuilder<TContext> UseJsonConverter<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, EntityTypeConfigurationFactory factory) where TContext : DbContext
        {
            var extension = new JsonConverterOptionsExtension(factory);
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
            return optionsBuilder;
        }

        public static DbContextOptionsBuilder<TContext> UseBumpLastModified<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, IClock clock) where TContext : DbContext
        {
            var extension = new BumpLastModifiedExtension(clock);
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
            return optionsBuilder;
        }

        public static DbContextOptionsBuilder<TContext> CacheModelUsingContainerIdentifier<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, Guid containerIdentifier) where TContext : DbContext
        {
            // ReplaceService only changes which IModelCacheKeyFactory EF resolves; the container
            // identifier travels separately in the extension added next, so both steps are needed.
            optionsBuilder.ReplaceService<IModelCacheKeyFactory, CacheModelUsingContainerIdentifierOptionsExtension.ModelCacheKeyFactory>();
            var extension = new CacheModelUsingContainerIdentifierOptionsExtension(containerIdentifier);
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
            return optionsBuilder;
        }

        /// <summary>
        /// Telemetry may be null, in which case the extension registers no telemetry service.
        /// </summary>
        public static DbContextOptionsBuilder<TContext> UseDbContextTracking<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, DbContextTracker dbContextTracker, ITransactionTelemetry telemetry = null) where TContext : DbContext
        {
            var extension = new DbContextTrackingExtension(dbContextTracker, telemetry);
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
            // Both interceptors share the one tracker passed to the extension, so transaction and
            // command events land in the same place.
            optionsBuilder.AddInterceptors(new DbContextTrackingDbTransactionInterceptor(dbContextTracker), new DbContextTrackingDbCommandInterceptor(dbContextTracker));
            return optionsBuilder;
        }

        public static DbContextOptionsBuilder AddTinyTypeSupport(this DbContextOptionsBuilder optionsBuilder)
        {
            var extension = new TinyTypeExtension();
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);

            return optionsBuilder;
        }

        public static DbContextOptionsBuilder<TContext> AddTinyTypeSupport<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder)
            where TContext : DbContext
        {
            // Delegates to the non-generic overload; the cast back is valid because that overload
            // returns the very builder it was given.
            return (DbContextOptionsBuilder<TContext>)AddTinyTypeSupport((DbContextOptionsBuilder)optionsBuilder);
        }

        public static DbContextOptionsBuilder AddReferenceCollectionSupport(this DbContextOptionsBuilder optionsBuilder)
        {
            var extension = new ReferenceCollectionExtension();
            ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);

            return optionsBuilder;
        }

        public static DbContextOptionsBuilder<TContext> AddReferenceCollectionSupport<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder)
            where TContext : DbContext
        {
            // Same delegation and cast as the tiny-type overload above.
            return (DbContextOptionsBuilder<TContext>)AddReferenceCollectionSupport((DbContextOptionsBuilder)optionsBuilder);
        }
    }

    /// <summary>
    /// EF options extension whose ApplyServices places the tracker, and the telemetry if given, as
    /// singletons in EF's internal service provider.
    /// </summary>
    public class DbContextTrackingExtension : IDbContextOptionsExtension
    {
        public readonly DbContextTracker Tracker;
        public readonly ITransactionTelemetry Telemetry;

        public DbContextTrackingExtension(DbContextTracker tracker, ITransactionTelemetry telemetry)
        {
            Tracker = tracker;
            Telemetry = telemetry;
        }

        public void ApplyServices(IServiceCollection services)
        {
            services.AddSingleton(Tracker);
            if (Telemetry != null)
            {
                services.AddSingleton(Telemetry);
            }
        }

        /// <summary>
        /// Rejects no option combinations.
        /// </summary>
        public void Validate(IDbContextOptions options)
        {
        }

        /// <summary>
        /// The info object is created on first access and cached in the field below.
        /// </summary>
        public DbContextOptionsExtensionInfo Info => info ?? (info = new DbContextTrackingExtensionInfo(this));
        DbContextOptionsExtensionInfo info;

        sealed class DbContextTrackingExtensionInfo : DbContextOptionsExtensionInfo
        {
            public DbContextTrackingExtensionInfo(IDbContextOptionsExtension extension)
                : base(extension)
            {
            }

            public override bool IsDatabaseProvider => false;
            public override string LogFragment => "DbContextTrackingExtensionInfo";

            /// <summary>
            /// A constant hash, together with ShouldUseSameServiceProvider comparing only the fixed
            /// LogFragment, makes EF treat all instances of this extension alike when deciding
            /// whether to reuse an internal service provider.
            /// </summary>
            public override int GetServiceProviderHashCode()
            {
                return 0;
            }

            public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other)
            {
                return LogFragment.Equals(other.LogFragment, StringComparison.Ordinal);
            }

            /// <summary>
            /// Adds nothing to EF's debug info.
            /// </summary>
            public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            {
            }
        }
    }

    public static class EntityEntryExtensionMethods
    {
        /// <summary>
        /// Runs DetectChanges on every non-detached entry reachable from the root, unloaded
        /// navigations included, so changes anywhere in the aggregate are picked up, not only on
        /// the root.
        /// </summary>
        public static void DetectAggregateChanges(this EntityEntry aggregateEntry)
        {
            foreach (var entry in aggregateEntry.GetAggregateEntities(e => e.State != EntityState.Detached, loadedOnly: false))
            {
                entry.DetectChanges();
            }
        }

        public static IEnumerable<EntityEntry> GetAggregateEntities(this EntityEntry aggregateRoot, bool loadedOnly)
        {
            return aggregateRoot.GetAggregateEntities(_ => true, loadedOnly);
        }
        
        /// <summary>
        /// Results come back in a HashSet, so each entry appears once and order is unspecified.
        /// </summary>
        public static IEnumerable<EntityEntry> GetAggregateEntities(this EntityEntry aggregateRoot, Func<EntityEntry, bool> filter, bool loadedOnly)
        {
            var checkedEntries = new HashSet<EntityEntry>();
            var filteredEntries = new HashSet<EntityEntry>();
            GetAggregateEntitiesInternal(checkedEntries, filteredEntries, aggregateRoot, filter, loadedOnly);
            return filteredEntries;
        }
        
        /// <summary>
        /// Recursive depth-first walk in which checkedEntries stops cycles, such as a child
        /// pointing back to its parent. An entry that fails the filter is marked checked but not
        /// traversed, so its children are reached only through other paths.
        /// </summary>
        static void GetAggregateEntitiesInternal(HashSet<EntityEntry> checkedEntries, HashSet<EntityEntry> filteredEntries, EntityEntry entry, Func<EntityEntry, bool> filter, bool loadedOnly)
        {
            if (!checkedEntries.Add(entry))
                return;

            if (!filter(entry))
                return;

            filteredEntries.Add(entry);

            // Only eager-loaded navigations are followed; others are outside the walk.
            foreach (var navigation in entry.Navigations.Where(navigation => navigation.Metadata.IsEagerLoaded))
            {
                // With loadedOnly, navigations EF has not marked as loaded are skipped rather than
                // read.
                if (loadedOnly && !navigation.IsLoaded)
                    continue;

                switch (navigation)
                {
                    case ReferenceEntry reference:
                    {
                        var propertyValue = reference.CurrentValue;
                        if (propertyValue is null)
                            continue;

                        // Context.Entry on an untracked object gives a Detached entry, which
                        // DetectAggregateChanges' filter then excludes.
                        GetAggregateEntitiesInternal(checkedEntries, filteredEntries, entry.Context.Entry(propertyValue), filter, loadedOnly);

                        break;
                    }
                    case CollectionEntry collection:
                    {
                        var entities = collection.CurrentValue;
                        if (entities is null)
                            continue;

                        foreach (var entity in entities)
                        {
                            // Null elements are skipped one by one without abandoning the rest of
                            // the collection.
                            if (entity is not null)
                                GetAggregateEntitiesInternal(checkedEntries, filteredEntries, entry.Context.Entry(entity), filter, loadedOnly);
                        }

                        break;
                    }
                    default:
                        // Only reference and collection navigations are handled; any other
                        // NavigationEntry kind throws.
                        throw new InvalidOperationException($"Unexpected {typeof(NavigationEntry)} type {navigation.GetType()}");
                }
            }
        }
    }
}
