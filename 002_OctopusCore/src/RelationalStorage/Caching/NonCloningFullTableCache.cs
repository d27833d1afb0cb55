/*
 * Keeps whole tables in memory for each entity type and space partition, and checks them against
 * the latest data version and row count read on every call. The `Get` overloads fetch those
 * figures for one to seven types in a single fetcher call. They then merge each type's partitions
 * into one list ordered by Id. Per partition, the first read loads the whole table. Later reads
 * merge in rows with a newer data version, drop rows whose Id no longer exists, and reload in full
 * if the count still does not match. Each cached table is locked while it is read or refreshed.
 * Without a filter, the cached immutable list is used directly and is not copied.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.Spaces;

namespace Octopus.Core.RelationalStorage.Caching
{
    public class NonCloningFullTableCache : IFullTableCache
    {
        readonly ILatestAndCountsFetcher latestAndCountsFetcher;
        /// <summary>
        /// Keyed by (entity type, space id or system partition key). Each value is a
        /// `CachedTable&lt;T&gt;` for that type, stored as object and cast back when read.
        /// </summary>
        readonly ConcurrentDictionary<(System.Type, string), object> tables;

        public NonCloningFullTableCache(ILatestAndCountsFetcher latestAndCountsFetcher)
        {
            this.latestAndCountsFetcher = latestAndCountsFetcher;
            tables = new ConcurrentDictionary<(System.Type, string), object>();
        }

        /// <summary>
        /// Returns this same instance; no separate read-only view is made.
        /// </summary>
        public IFullTableCache ForReadingOnly { get { return this; } }

        public IReadOnlyList<T> Get<T>(IOctopusQueryExecutor trn, System.Func<T, bool> filter = null) where T : class, ICanBeFullTableCached
        {
            // The latest versions and counts are fetched fresh on every call, before any cached
            // table is compared against them.
            var latestAndCounts = latestAndCountsFetcher.GetLatestAndCounts<T>(trn);
            return GetMergedTable(trn, latestAndCounts, filter);
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>) Get<T1, T2>(IOctopusQueryExecutor trn) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached
        {
            // The multi-type overloads have no filter. They read versions and counts for all types
            // in one fetcher call, then merge each type separately.
            var (t1, t2) = latestAndCountsFetcher.GetLatestAndCounts<T1, T2>(trn);

            return (GetMergedTable(trn, t1), GetMergedTable(trn, t2));
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>, IReadOnlyList<T3>) Get<T1, T2, T3>(IOctopusQueryExecutor trn) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached
        {
            var (t1, t2, t3) = latestAndCountsFetcher.GetLatestAndCounts<T1, T2, T3>(trn);
            return (GetMergedTable(trn, t1), GetMergedTable(trn, t2), GetMergedTable(trn, t3));
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>, IReadOnlyList<T3>, IReadOnlyList<T4>) Get<T1, T2, T3, T4>(IOctopusQueryExecutor trn) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached
        {
            var (t1, t2, t3, t4) = latestAndCountsFetcher.GetLatestAndCounts<T1, T2, T3, T4>(trn);
            return (GetMergedTable(trn, t1), GetMergedTable(trn, t2), GetMergedTable(trn, t3), GetMergedTable(trn, t4));
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>, IReadOnlyList<T3>, IReadOnlyList<T4>, IReadOnlyList<T5>) Get<T1, T2, T3, T4, T5>(IOctopusQueryExecutor trn) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached where T5 : class, ICanBeFullTableCached
        {
            var (t1, t2, t3, t4, t5) = latestAndCountsFetcher.GetLatestAndCounts<T1, T2, T3, T4, T5>(trn);
            return (GetMergedTable(trn, t1), GetMergedTable(trn, t2), GetMergedTable(trn, t3), GetMergedTable(trn, t4),
                GetMergedTable(trn, t5));
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>, IReadOnlyList<T3>, IReadOnlyList<T4>, IReadOnlyList<T5>, IReadOnlyList<T6>) Get<T1, T2, T3, T4, T5, T6>(IOctopusQueryExecutor trn) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached where T5 : class, ICanBeFullTableCached where T6 : class, ICanBeFullTableCached
        {
            var (t1, t2, t3, t4, t5, t6) =
                latestAndCountsFetcher.GetLatestAndCounts<T1, T2, T3, T4, T5, T6>(trn);
            return (GetMergedTable(trn, t1), GetMergedTable(trn, t2), GetMergedTable(trn, t3), GetMergedTable(trn, t4),
                GetMergedTable(trn, t5), GetMergedTable(trn, t6));
        }

        public (IReadOnlyList<T1>, IReadOnlyList<T2>, IReadOnlyList<T3>, IReadOnlyList<T4>, IReadOnlyList<T5>, IReadOnlyList<T6>, IReadOnlyList<T7>) Get<T1, T2, T3, T4, T5, T6, T7>(IOctopusQueryExecutor trn) where T1 : class, ICanBeFullTableCached where T2 : class, ICanBeFullTableCached where T3 : class, ICanBeFullTableCached where T4 : class, ICanBeFullTableCached where T5 : class, ICanBeFullTableCached where T6 : class, ICanBeFullTableCached where T7 : class, ICanBeFullTableCached
        {
            var (t1, t2, t3, t4, t5, t6, t7) =
                latestAndCountsFetcher.GetLatestAndCounts<T1, T2, T3, T4, T5, T6, T7>(trn);
            return (GetMergedTable(trn, t1), GetMergedTable(trn, t2), GetMergedTable(trn, t3), GetMergedTable(trn, t4),
                GetMergedTable(trn, t5), GetMergedTable(trn, t6), GetMergedTable(trn, t7));
        }

        IReadOnlyList<T> GetMergedTable<T>(IOctopusQueryExecutor trn, LatestAndCountsForPartitions<T> latestAndCounts, System.Func<T, bool> filter = null) where T : class, ICanBeFullTableCached
        {
            IEnumerable<T> GetTableForPartition(ISpacePartition partition)
            {
                return GetTable(trn, latestAndCounts, partition, filter);
            }

            // Partitions come from the query context; `AllFor` picks those that apply to T, and
            // each is read through the per-partition cache.
            var partitions = new ModelSpacePartitions(trn.QueryContext.AllSpacePartitions);

            var allParts = partitions.AllFor(typeof(T))
                .SelectMany(GetTableForPartition);
            
            // Rows from several partitions are concatenated and then sorted by Id, so the result
            // does not depend on the order of the partitions.
            return allParts.OrderBy(d => d.Id).ToImmutableList();
        }
        
        /// <summary>
        /// Gets a read out of the table, this might something from the cache
        /// </summary>
        IReadOnlyList<T> GetTable<T>(IOctopusQueryExecutor trn, LatestAndCountsForPartitions<T> latestAndCounts, ISpacePartition spacePartition, System.Func<T, bool> filter = null) where T : class, ICanBeFullTableCached
        {
            var items = GetTableInternal(trn, latestAndCounts, spacePartition);
            if (filter != null)
            {
                // Filtering builds a new array, so the cached list itself is never narrowed.
                items = items.Where(filter).ToArray();
            }

            return items;
        }
        
        IReadOnlyList<T> GetTableInternal<T>(IOctopusQueryExecutor trn, LatestAndCountsForPartitions<T> latestAndCounts, ISpacePartition spacePartition) where T : class, ICanBeFullTableCached
        {
            //get the count for the spacepartition that we need to read
                
            var latestDataVersion = new DataVersion(latestAndCounts.GetLatestFor(spacePartition));
            // When the count for this partition is zero, an empty list is returned without
            // creating or touching a cache entry.
            var count = latestAndCounts.GetCountFor(spacePartition);
            
            //no data to read
            if (count == 0)
            {
                return ImmutableList<T>.Empty;
            }
            
            // `Visit` gives the space id for a space partition and `SystemPartition.Key`
            // otherwise. Because the key includes `typeof(T)`, the cast back to `CachedTable<T>`
            // matches the type stored. `GetOrAdd` creates an empty entry on first use.
            var cachedTable = (CachedTable<T>)tables.GetOrAdd((typeof(T), spacePartition.Visit(p => p.Space.Id, a => SystemPartition.Key)), _ => new CachedTable<T>());
            // Queries run with all permissions and are limited to this one partition, so each
            // cache entry holds only this partition's rows.
            var executor = trn.AsUserWithAllPermissions(null).ForSpacePartitions(spacePartition);
            // The lock is per cached table: concurrent readers of the same type and partition wait
            // for each other, while other tables can load in parallel.
            lock (cachedTable)
            {
                var items = cachedTable.Items;
                if (items == null)
                {
                    // First use, marked by a null `Items`: load the whole table and record the
                    // version seen.
                    cachedTable.Items = executor.Query<T>()
                        .ToList()
                        .ToImmutableList();

                    cachedTable.LastDataVersion = latestDataVersion;

                    return cachedTable.Items;
                }

                //Got here so we have something in the cache need to check
                //Changes
                if (!cachedTable.LastDataVersion.Equals(latestDataVersion))
                {
                    // The Id-to-row map lets changed rows replace the instance already cached.
                    // Example: the cache holds A and B, with last version 5, and the latest is 7.
                    // The query returns B at 7 and C at 6, so B is replaced and C is appended.
                    var itemsDictionary = cachedTable.Items.ToDictionary(i => i.Id);
                    var query = executor.Query<T>();

                    //if this is the first time getting items out we don't need to filter
                    if (cachedTable.LastDataVersion != DataVersion.None)
                    {
                        // Only rows newer than the last version seen are fetched. When the last
                        // version is `DataVersion.None`, the filter is left off and the whole
                        // table is read.
                        query = query.Where("DataVersion", UnarySqlOperand.GreaterThan, cachedTable.LastDataVersion.Version);
                    }

                    foreach (var item in query.ToList())
                    {
                        cachedTable.Items = itemsDictionary.TryGetValue(item.Id, out var inCache)
                            ? cachedTable.Items.Replace(inCache, item)
                            : cachedTable.Items.Add(item);
                    }
                }

                //check the current count, if we are off we need to update

                //First up try to remove deleted items from the cache
                if (cachedTable.Items.Count != count)
                {
                   //find the deleted ones
                   var allIds = GetIds(executor.Query<T>());
                   // A count mismatch is handled first by reading only Ids. Example: four rows are
                   // cached but the count is 3 and the Ids are {A, B, C}, so D is removed.
                   cachedTable.Items = cachedTable.Items.RemoveAll(i => !allIds.Contains(i.Id));
                }
                
                //If there is still an issue, just pull the table fresh
                if (cachedTable.Items.Count != count)
                {
                    // If the count still differs after removal, for example there are three cached
                    // rows against a count of 4, the table is reloaded in full.
                    cachedTable.Items = executor.Query<T>()
                        .ToList()
                        .ToImmutableList();
                }
                
                // The version is recorded after every step has run, so the next call with the same
                // version skips the merge.
                cachedTable.LastDataVersion = latestDataVersion;
                return cachedTable.Items;
            }
        }
        
        ReferenceCollection GetIds<T>(IQueryBuilder<T> query) where T : class, ICanBeFullTableCached
        {
            // Only the Id column is read, mapped onto `HasId` rows, so finding deleted rows does
            // not load whole documents.
            return new ReferenceCollection(query.Column("Id").AsType<HasId>().ToList().Select(hasId => hasId.Id));
        }

        class CachedTable<T>
        {
            /// <summary>
            /// Null until the first load; `GetTableInternal` treats null as the signal to load the
            /// whole table.
            /// </summary>
            public ImmutableList<T> Items { get; set; }
                
            /// <summary>
            /// Starts as `DataVersion(null)` and is replaced after each load or refresh.
            /// </summary>
            public DataVersion LastDataVersion { get; set; } = new DataVersion(null);
        }
    }
}
