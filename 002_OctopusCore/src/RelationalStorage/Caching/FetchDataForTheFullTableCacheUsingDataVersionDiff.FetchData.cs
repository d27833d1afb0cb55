/*
 * Refreshes a space's cached full-table rows by comparing data versions. One query reads each
 * row's id and version, and the cached rows are indexed by id. A current row whose cached copy has
 * a byte-equal version is reused; the rest are loaded in full by a second query. Cached rows
 * absent from the table drop out of the result.
 */
using System.Collections.Immutable;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.RelationalStorage.Caching
{
    public partial class FetchDataForTheFullTableCacheUsingDataVersionDiff
    {
        /// <summary>
        /// Reads only the ids and data versions of the space's rows, keeps the cached rows whose
        /// version is unchanged, loads in full the rows that are new or whose version differs, and
        /// drops the cached rows that are gone.
        /// </summary>
        public async Task<ImmutableList<TModel>> FetchData<TModel, TKey>(
            OctopusDbContext dbContext,
            SpaceId spaceId,
            ImmutableList<TModel> cachedData,
            CancellationToken cancellationToken)
            where TModel : class, ICanBeFullTableCached<TKey>
        {
            var query = RawFullTableCache.QueryToGetTable<TModel, TKey>(dbContext, spaceId);
            var current = await query
                .Select(m => new { m.Id, m.DataVersion })
                .ToListAsync(cancellationToken);

            // If the cache holds an id twice, the later entry wins.
            var cachedById = new Dictionary<TKey, TModel>();
            foreach (var item in cachedData)
                cachedById[item.Id] = item;

            var unchanged = new List<TModel>();
            var changedIds = new List<TKey>();
            foreach (var row in current)
            {
                // A row missing from the cache, or whose version bytes differ, is reloaded.
                if (cachedById.TryGetValue(row.Id, out var cached) && ByteArrayComparer.Instance.Equals(cached.DataVersion, row.DataVersion))
                    unchanged.Add(cached);
                else
                    changedIds.Add(row.Id);
            }

            // With nothing changed, the second query is skipped.
            var changed = changedIds.Count == 0
                ? new List<TModel>()
                : await query.Where(m => changedIds.Contains(m.Id)).ToListAsync(cancellationToken);

            // Example: 10 cached, 7 unchanged and 3 loaded, 2 of them cached before, gives 10 - 7
            // - 2 = 1 removed.
            logger.Verbose("FTC diff for {ModelName}:{Partition}: {Unchanged} unchanged, {Changed} loaded, {Removed} removed",
                typeof(TModel).Name, spaceId, unchanged.Count, changed.Count, cachedData.Count - unchanged.Count - changed.Count(c => cachedById.ContainsKey(c.Id)));

            // Unchanged rows come first, then loaded ones, so the result is not in table order.
            return unchanged.Concat(changed).ToImmutableList();
        }
    }
}
