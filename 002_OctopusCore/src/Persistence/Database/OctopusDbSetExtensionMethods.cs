/*
 * Extension methods on an Entity Framework DbSet look aggregates up by their IId key and check the
 * context's tracked entities before querying the database. A single lookup tries
 * DbSet.Local.FindEntry first. If that misses, it builds the predicate x =>
 * object.Equals((object)x.Id, (object)id) and runs it after UseQuerySplittingBehaviorForAggregate.
 * Multi-id lookups dedupe the ids, split them into tracked and untracked, and query only the
 * untracked ones through TryGetMany. The Required variants wrap these lookups and throw when
 * something requested is absent.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Octopus.Core.Persistence.Database;

using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Data.Model;

public static partial class OctopusDbSetExtensionMethods
{
    public static TAggregate FindAggregate<TAggregate, TKey>(this DbSet<TAggregate> dbSet, TKey id) where TAggregate : class, IId<TKey>
    {
        // FindEntry searches only the entities this context already tracks, by key, so a hit
        // returns without a database round trip.
        var entry = dbSet.Local.FindEntry(id);
        var local = entry?.Entity;
        if (local != null) return local;
        
        // The predicate is built by hand because TKey has no equality constraint; boxing both
        // sides and calling the static object.Equals compares Id with id whatever type TKey is.
        var c = Expression.Parameter(typeof(TAggregate), "x");
        var equalsMethodInfo = typeof(object).GetMethod("Equals", [typeof(object), typeof(object)]);
        // Reading Id through the IId<TKey> getter lets the property expression work for any
        // TAggregate that implements the interface.
        var getOptionalIdMethodInfo = typeof(IId<TKey>).GetMethod("get_Id");

        var equals = Expression.Call(
            equalsMethodInfo,
            Expression.Convert(Expression.Property(c, getOptionalIdMethodInfo), typeof(object)),
            Expression.Convert(Expression.Constant(id), typeof(object))
        );

        return dbSet
            .UseQuerySplittingBehaviorForAggregate()
            .FirstOrDefault(Expression.Lambda<Func<TAggregate, bool>>(equals, c));
    }
    
    public static async ValueTask<TAggregate?> FindAggregateAsync<TAggregate, TKey>(this DbSet<TAggregate> dbSet,
        TKey id,
        CancellationToken cancellationToken) where TAggregate : class, IId<TKey>
    {
        // Same tracked-then-database order as FindAggregate, with the query awaited and
        // cancellable.
        var entry = dbSet.Local.FindEntry(id);
        var local = entry?.Entity;
        if (local != null) return local;
        
        var c = Expression.Parameter(typeof(TAggregate), "x");
        var equalsMethodInfo = typeof(object).GetMethod("Equals", new[] { typeof(object), typeof(object) });
        var getOptionalIdMethodInfo = typeof(IId<TKey>).GetMethod("get_Id");

        var equals = Expression.Call(
            equalsMethodInfo,
            Expression.Convert(Expression.Property(c, getOptionalIdMethodInfo!), typeof(object)),
            Expression.Convert(Expression.Constant(id), typeof(object))
        );

        return await dbSet
            .UseQuerySplittingBehaviorForAggregate()
            .FirstOrDefaultAsync(Expression.Lambda<Func<TAggregate, bool>>(equals, c), cancellationToken);
    }
    
    public static TAggregate FindAggregateRequired<TAggregate, TKey>(this DbSet<TAggregate> dbSet, TKey id) where TAggregate : class, IId<TKey>
    {
        var document = dbSet.FindAggregate(id);
        // A null lookup becomes an EntityNotFoundException that carries the aggregate type and the
        // requested id under the key Id.
        return document ?? throw new EntityNotFoundException()
            .WithEntityType<TAggregate>()
            .WithData("Id", id);
    }
    
    public static async ValueTask<TAggregate> FindAggregateRequiredAsync<TAggregate, TKey>(this DbSet<TAggregate> dbSet,
        TKey id, CancellationToken cancellationToken) where TAggregate : class, IId<TKey>
    {
        var document = await dbSet.FindAggregateAsync(id, cancellationToken);
        return document ?? throw new EntityNotFoundException()
            .WithEntityType<TAggregate>()
            .WithData("Id", id);
    }
    
    public static List<TAggregate> FindMany<TAggregate, TKey>(this DbSet<TAggregate> dbSet, IReadOnlyCollection<TKey> identities) where TAggregate : class, IId<TKey>
    {
        // Duplicates are removed, so [a, a, b] becomes {a, b} and each id is looked up once; an
        // empty set returns a new empty list without any query.
        var ids = identities.Distinct().ToHashSet();
        if (ids.Count == 0) return Enumerable.Empty<TAggregate>().ToList();

        // Get any matching entities that are already being tracked by the dbSet
        var localEntries = dbSet.GetLocalEntries(ids);

        // Get any IDs that don't match any local entries
        var nonMatchingIds = ids.Except(localEntries.Select(d => d.Id)).ToList();
        // When every requested id is already tracked, the database is not contacted at all.
        if (nonMatchingIds.Count == 0) return localEntries;
        
        // Send a query to the database to get any matching
        var matching = dbSet.TryGetMany(nonMatchingIds).UseQuerySplittingBehaviorForAggregate().ToList();
        
        // Tracked entities come first and queried ones after, not in input order; for {a, b} with
        // only a tracked, the result is a followed by b if the database returns it.
        return localEntries.Concat(matching).ToList();
    }
        
    public static async Task<List<TAggregate>> FindManyAsync<TAggregate, TKey>(this DbSet<TAggregate> dbSet, IReadOnlyCollection<TKey> identities, CancellationToken cancellationToken) where TAggregate : class, IId<TKey>
    {
        var ids = identities.Distinct().ToHashSet();
        if (ids.Count == 0) return Enumerable.Empty<TAggregate>().ToList();

        // Get any matching entities that are already being tracked by the dbSet
        var localEntries = dbSet.GetLocalEntries(ids);

        // Get any IDs that don't match any local entries
        var nonMatchingIds = ids.Except(localEntries.Select(d => d.Id)).ToList();
        if (nonMatchingIds.Count == 0) return localEntries;
        
        // Send a query to the database to get any matching
        var matching = await dbSet.TryGetMany(nonMatchingIds).ToListAsync(cancellationToken);

        return localEntries.Concat(matching).ToList();
    }

    static List<TAggregate> GetLocalEntries<TAggregate, TKey>(this DbSet<TAggregate> dbSet, HashSet<TKey> ids) where TAggregate : class, IId<TKey>
    {
        // Scans every tracked entity of this set and keeps those whose Id is in the set, so the
        // cost grows with the number tracked.
        return dbSet.Local.Where(d => ids.Contains(d.Id)).ToList();
    }
    
    public static List<TAggregate> FindManyRequired<TAggregate, TKey>(this DbSet<TAggregate> dbSet, IReadOnlyCollection<TKey> ids) where TAggregate : class, IId<TKey>
    {
        var matching = dbSet.FindMany(ids);
        // The check receives the caller's original ids, not the deduplicated set, to compare
        // against what was found.
        matching.EnsureAllRequestedDocumentsWereFound(ids);
        return matching;
    }
    
    public static async Task<List<TAggregate>> FindManyRequiredAsync<TAggregate, TKey>(this DbSet<TAggregate> dbSet, IReadOnlyCollection<TKey> ids, CancellationToken cancellationToken) where TAggregate : class, IId<TKey>
    {
        var matching = await dbSet.FindManyAsync(ids, cancellationToken);
        matching.EnsureAllRequestedDocumentsWereFound(ids);
        return matching;
    }
}
