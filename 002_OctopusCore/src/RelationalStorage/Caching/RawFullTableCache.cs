/*
 * Keeps in-memory copies of whole tables, one per model type and space partition, and refreshes
 * them against database statistics. A Get call first fetches the current latest data version,
 * count and sum for every partition. For each partition it then loads the whole table on first
 * use, reuses the cached list when the statistics are unchanged, or hands the cached rows to a
 * diff fetcher when they differ. The partition results are merged and sorted by Id. A per-entry
 * semaphore lets only one load or refresh of a given (type, space) pair run at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;
using Serilog;

namespace Octopus.Core.RelationalStorage.Caching;

internal class RawFullTableCache : IRawFullTableCache
{
    private readonly ILatestAndCountsFetcher latestAndCountsFetcher;
    private readonly IFetchDataForTheFullTableCache fetchDataForTheFullTableCacheUsingDataVersionDiff;
    /// <summary>
    /// Values are CachedTable&lt;TModel&gt; stored as object and cast back in GetTableInternal.
    /// Entries are only added, so each pair keeps its list for the lifetime of this cache.
    /// </summary>
    private readonly ConcurrentDictionary<(Type model, SpaceId spaceId), object> tables;
    private readonly ILogger logger;

    public RawFullTableCache(
        ILatestAndCountsFetcher latestAndCountsFetcher,
        IFetchDataForTheFullTableCache fetchDataForTheFullTableCacheUsingDataVersionDiff,
        ILogger logger)
    {
        this.latestAndCountsFetcher = latestAndCountsFetcher;
        this.logger = logger;
        this.fetchDataForTheFullTableCacheUsingDataVersionDiff = fetchDataForTheFullTableCacheUsingDataVersionDiff;
        tables = new ConcurrentDictionary<(Type model, SpaceId spaceId), object>();
    }

    /// <summary>
    /// Returns this same instance, not a separate read-only copy.
    /// </summary>
    public IRawFullTableCache ForReadingOnly => this;

    public async Task<IReadOnlyList<TModel>> Get<TModel, TKey>(OctopusDbContext dbContext, SpacePartitionsDefinition partitions, CancellationToken cancellationToken, Func<TModel, bool>? filter = null) where TModel : class, ICanBeFullTableCached<TKey>
    {
        // Statistics are read before any data, so each partition is checked against the database
        // state at the time of this call.
        var latestAndCounts = await latestAndCountsFetcher.GetLatestAndCounts<TModel, TKey>(dbContext, partitions, cancellationToken);
        return await GetMergedTable<TModel, TKey>(dbContext, latestAndCounts, cancellationToken, filter);
    }

    public async Task<(IReadOnlyList<T1Model>, IReadOnlyList<T2Model>)> Get<T1Model, T1Key, T2Model, T2Key>(OctopusDbContext dbContext, SpacePartitionsDefinition partitions, CancellationToken cancellationToken)
        where T1Model : class, ICanBeFullTableCached<T1Key>
        where T2Model : class, ICanBeFullTableCached<T2Key>
    {
        // Statistics for all the types come from one fetcher call, and then each type's table is
        // merged in turn.
        var (latestAndCountT1, latestAndCountT2) = await latestAndCountsFetcher.GetLatestAndCounts<T1Model, T1Key, T2Model, T2Key>(dbContext, partitions, cancellationToken);
        var t1 = await GetMergedTable<T1Model, T1Key>(dbContext, latestAndCountT1, cancellationToken);
        var t2 = await GetMergedTable<T2Model, T2Key>(dbContext, latestAndCountT2, cancellationToken);
        return (t1, t2);
    }

    public async Task<(IReadOnlyList<T1Model>, IReadOnlyList<T2Model>, IReadOnlyList<T3Model>)> Get<T1Model, T1Key, T2Model, T2Key, T3Model, T3Key>(OctopusDbContext dbContext, SpacePartitionsDefinition partitions, CancellationToken cancellationToken)
        where T1Model : class, ICanBeFullTableCached<T1Key>
        where T2Model : class, ICanBeFullTableCached<T2Key>
        where T3Model : class, ICanBeFullTableCached<T3Key>
    {
        var (latestAndCountT1, latestAndCountT2, latestAndCountT3) = await latestAndCountsFetcher.GetLatestAndCounts<T1Model, T1Key, T2Model, T2Key, T3Model, T3Key>(dbContext, partitions, cancellationToken);
        var t1 = await GetMergedTable<T1Model, T1Key>(dbContext, latestAndCountT1, cancellationToken);
        var t2 = await GetMergedTable<T2Model, T2Key>(dbContext, latestAndCountT2, cancellationToken);
        var t3 = await GetMergedTable<T3Model, T3Key>(dbContext, latestAndCountT3, cancellationToken);
        return (t1, t2, t3);
    }

    private async Task<IReadOnlyList<TModel>> GetMergedTable<TModel, TKey>(OctopusDbContext dbContext, LatestAndCountsForPartitions<TModel> latestAndCounts, CancellationToken cancellationToken, Func<TModel, bool>? filter = null) where TModel : class, ICanBeFullTableCached<TKey>
    {
        // The filter runs per partition before merging. For example, Spaces-1 with Ids [3,1] and
        // the system partition with [2] give [1,2,3].
        return (await latestAndCounts.ForEachPartition(async (stats, count, spaceId, ct) => await GetTable<TModel, TKey>(dbContext, stats, count, spaceId, ct, filter), cancellationToken))
            .SelectMany(t => t)
            .OrderBy(d => d.Id)
            .ToImmutableList();
    }

    // getData - loads the data for each table based on the cached partition information
    private async Task<IReadOnlyList<TModel>> GetTable<TModel, TKey>(OctopusDbContext dbContext, CachedTableStatistics latest, int count, SpaceId spaceId, CancellationToken cancellationToken, Func<TModel, bool>? filter = null) where TModel : class, ICanBeFullTableCached<TKey>
    {
        var unmodifiedData = await GetTableInternal<TModel, TKey>(dbContext, latest, count, spaceId, cancellationToken);
        // Filtering makes a new array, so the cached Items are never changed by a caller's filter.
        return filter is null ? unmodifiedData : unmodifiedData.Where(filter).ToArray();
    }

    private async Task<IReadOnlyList<TModel>> GetTableInternal<TModel, TKey>(OctopusDbContext dbContext, CachedTableStatistics latest, int count, SpaceId spaceId, CancellationToken cancellationToken) where TModel : class, ICanBeFullTableCached<TKey>
    {
        // An empty partition returns without touching the dictionary or the lock, so any older
        // cached entry for it is left as it was.
        if (count == 0)
        {
            return ImmutableList<TModel>.Empty;
        }

        // The new CachedTable is discarded when an entry already exists. Under a race, both
        // callers get the one instance that was stored.
        var table = (CachedTable<TModel>)tables.GetOrAdd((typeof(TModel), spaceId), new CachedTable<TModel>());
        // The lock is held until the method returns. Callers that waited for it then see the
        // updated statistics and get the cached list.
        using var _ = await table.Mutex.LockAsync(cancellationToken);
        var modelName = typeof(TModel).Name;
        logger.Verbose("Getting FTC table for {ModelName}:{Partition} with stats ({Version}:{Count}:{Sum})", modelName, spaceId, latest.LastDataVersion, latest.Count, latest.Sum);

        // when we have some data but data versions don't match, we want to refetch
        // when we have data and data versions do match, we want to just return it
        if (table.Items == null || table.LastCachedTableStatistics == null)
        {
            logger.Verbose("Loading FTC table for {ModelName}:{Partition} as new", modelName, spaceId);
            var query = QueryToGetTable<TModel, TKey>(dbContext, spaceId);
            table.Items = (await query.ToListAsync(cancellationToken))
                .ToImmutableList();
            table.LastCachedTableStatistics = latest;
            logger.Verbose("Loaded {Count} FTC rows for {ModelName}:{Partition}", table.Items.Count, modelName, spaceId);
            // A count mismatch is only logged, and the loaded rows are still cached under latest.
            // The query text is rendered only in this case.
            if (table.Items.Count != latest.Count)
            {
                var queryString = query.Debug();
                logger.Verbose("Mismatched data for {ModelName}:{Partition} from SQL {LoadSql}", modelName, spaceId, queryString);
            }
        }
        else if (!table.LastCachedTableStatistics.Equals(latest))
        {
            using var timedOperation = logger.BeginTimedOperation("{CacheName} {TableName} WhenTableHasChanged {ModelName}:{Partition}", nameof(RawFullTableCache), nameof(GetTableInternal), modelName, spaceId);
            // The diff fetcher receives the current cached rows and returns the replacement list.
            // If it throws, neither Items nor the statistics are updated.
            table.Items = await fetchDataForTheFullTableCacheUsingDataVersionDiff.FetchData<TModel, TKey>(dbContext, spaceId, table.Items, cancellationToken);
            timedOperation.Complete();
        }

        // Records the statistics this result matches. For the unchanged branch the recorded value
        // stays equal to latest.
        table.LastCachedTableStatistics = latest;
        return table.Items;
    }

    /// <summary>
    /// Builds an untracked query over the model's set, narrowed to the requested space when the
    /// model is space-aware.
    /// </summary>
    public static IQueryable<TModel> QueryToGetTable<TModel, TKey>(OctopusDbContext dbContext, SpaceId spaceId) where TModel : class, ICanBeFullTableCached<TKey>
    {
        var filter = GetSpaceFilterForModelType<TModel>(spaceId);
        var query = dbContext.Set<TModel>().UseQuerySplittingBehaviorForAggregate().AsNoTracking();

        return filter == null ? query : query.Where(filter);
    }

    /// <summary>
    /// If TModel is a Space aware entity AND there is also a possibility that it could be a mixed scope entity 
    /// AND the caller has requested the System Space, we need to load mixed scope entities AND System Space entities.
    /// Effectively querying it in a way as if it was the Global space.
    /// </summary>
    private static Expression<Func<T, bool>>? GetSpaceFilterForModelType<T>(SpaceId spaceId) where T : class
    {
        Expression<Func<T, bool>>? filter = null;
        var tableType = typeof(T);

        // Models that are not space-aware get no filter, so the query covers the whole set.
        if (!tableType.IsSpaceModel()) return filter;
        // For a mixed-scope model, the system partition selects rows whose SpaceId is null.
        if (tableType.IsMixedScopeModel() && spaceId == SystemPartition.Key)
        {
            // (e) => ((IMayHaveSpace)e).SpaceId == null
            return x => ((IMayHaveSpace)x).SpaceId == null;
        }
        else
        {
            // A simple equality expression : x => SpaceId == spaceId
            return x => ((IMayHaveSpace)x).SpaceId == spaceId;
        }
    }

    /// <summary>
    /// Both properties stay null until the first load. The one-slot semaphore works as an async
    /// lock for that entry.
    /// </summary>
    private class CachedTable<T>
    {
        public CachedTableStatistics LastCachedTableStatistics { get; set; }
        public ImmutableList<T> Items { get; set; }
        public SemaphoreSlim Mutex { get; } = new(1, 1);
    }
}
