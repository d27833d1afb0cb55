/*
 * Loads every space once from the relational store and keeps the result in memory for later
 * lookups. GetSpaces reads the cached snapshot without locking. On a miss it takes a one-slot
 * semaphore, checks again, reads the full spaces table in a read-uncommitted transaction, and
 * publishes a snapshot of spaces keyed by id plus the default space. Every public lookup works
 * from that snapshot, and MarkAsStale drops it so the next call reloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Spaces
{
    public class SpacesCache : ISpacesCache
    {
        readonly IRawRelationalStore store;
        readonly IRawFullTableCache rawFullTableCache;
        /// <summary>
        /// A one-slot semaphore, so concurrent first callers cause a single load.
        /// </summary>
        readonly SemaphoreSlim locker;
        Spaces? cachedSpaces;

        public SpacesCache(IRawRelationalStore store, IRawFullTableCache rawFullTableCache)
        {
            this.store = store;
            this.rawFullTableCache = rawFullTableCache;
            this.locker = new SemaphoreSlim(1, 1);
        }

        public async Task<IReadOnlyList<Space>> AllSpaces(CancellationToken cancellationToken)
        {
            return (await GetSpaces(cancellationToken)).AllSpaces.Values.ToArray();
        }

        public async Task<Space> DefaultSpace(CancellationToken cancellationToken)
        {
            return (await GetSpaces(cancellationToken)).DefaultSpace;
        }

        public async Task<Space?> GetSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // Each call copies all spaces to an array and scans it, converting each Id with
            // ToSpaceId instead of using the dictionary key.
            return (await AllSpaces(cancellationToken)).FirstOrDefault(s => s.Id.ToSpaceId() == spaceId);
        }

        public async Task<Space?> GetSpace(SpaceSlug spaceSlug, CancellationToken cancellationToken)
        {
            return (await AllSpaces(cancellationToken)).FirstOrDefault(s => s.Slug == spaceSlug);
        }

        [Obsolete("The Spaces Cache is per-lifetime scope, and should be stable for the duration of that scope.")]
        public void MarkAsStale()
        {
            // Uses the blocking Wait so it can be called from synchronous code; the next GetSpaces
            // call then reloads.
            locker.Wait();
            cachedSpaces = null;
            locker.Release();
        }

        async Task<Spaces> GetSpaces(CancellationToken cancellationToken)
        {
            // Copied to a local so the null check and the return see the same reference even if
            // MarkAsStale clears the field in between.
            var current = cachedSpaces;
            if (current is not null)
            {
                return current;
            }

            await locker.WaitAsync(cancellationToken);
            try
            {
                // Checks again because another caller may have finished loading while this one
                // waited.
                if (cachedSpaces is not null)
                {
                    return cachedSpaces;
                }

                IReadOnlyList<Space> allSpaces;
                using (var transaction =
                       await store.BeginTransactionAsync(nameof(SpacesCache), cancellationToken, IsolationLevel.ReadUncommitted))
                {
                    // The transaction is disposed once the rows are read, and the snapshot is
                    // built after it closes.
                    allSpaces = await rawFullTableCache.Get<Space, string>(transaction.DbContext, SpacePartitionsDefinition.SystemOnly(), cancellationToken);
                }

                // ToDictionary throws on duplicate ids. If no space has IsDefault, DefaultSpace is
                // null despite its type. The field is assigned only after the snapshot is
                // complete, so lock-free readers never see it half built.
                cachedSpaces = new Spaces(allSpaces.ToDictionary(s => s.Id, s => s), allSpaces.FirstOrDefault(space => space.IsDefault)!);
                return cachedSpaces;
            }
            finally
            {
                locker.Release();
            }
        }

        /// <summary>
        /// Built once per load and replaced as a whole, so the cache swaps a single reference.
        /// </summary>
        class Spaces
        {
            public Spaces(IDictionary<string, Space> allSpaces, Space defaultSpace)
            {
                AllSpaces = allSpaces;
                DefaultSpace = defaultSpace;
            }

            public IDictionary<string, Space> AllSpaces { get; }
            public Space DefaultSpace { get; }
        }
    }
}
