/*
 * Returns the current value for a cache key id, creating one on first request. It reads the newest
 * CacheKey row for the id inside a read-committed transaction. If none exists, it takes the
 * semaphore, reads again, and only then inserts and commits a new row stamped with the clock's UTC
 * time. Because the newest row by CreatedAt wins, a row added later for the same id supersedes
 * earlier ones. The sync and async paths follow the same steps.
 */
using System.Data;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Time;

namespace Octopus.Core.Infrastructure.Caching;

public class CacheKeyRetriever(IRawRelationalStore store, IIdAllocator idAllocator, IClock clock) : ICacheKeyRetriever
{
    /// <summary>
    /// One slot shared across all ids, so key creation is serialized per retriever instance rather
    /// than per id.
    /// </summary>
    readonly SemaphoreSlim semaphore = new(1, 1);

    [Obsolete("Convert your code to async, and then use the async overload")]
    public string Get(CacheKeyId key)
    {
        using (var transaction = store.BeginTransaction(nameof(CacheKeyRetriever) + "." + nameof(Get), IsolationLevel.ReadCommitted))
        {
            // Newest row wins: with rows created at 10:00 and 10:05 for the same id, the 10:05
            // value is returned.
            var value = transaction.Query<CacheKey>()
                .Where(x => x.KeyId == key)
                .OrderByDescending(x => x.CreatedAt)
                .Select(x => x.Value)
                .FirstOrDefault();

            // Fast path: when a key already exists, no lock is taken at all.
            if (value is not null)
                return value;

            try
            {
                semaphore.Wait();

                // Double-check after acquiring the lock, in case of a race with a concurrent consumer
                value = transaction.Query<CacheKey>()
                    .Where(x => x.KeyId == key)
                    .OrderByDescending(x => x.CreatedAt)
                    .Select(x => x.Value)
                    .FirstOrDefault();

                if (value is null)
                {
                    var newCacheKey = new CacheKey(idAllocator.AllocateId<CacheKey, string>(), key, clock.GetUtcTime());
                    transaction.Insert(newCacheKey);
                    // Committing while the semaphore is still held means a waiting caller's
                    // re-read under read-committed isolation sees this row and returns it instead
                    // of inserting a second one.
                    transaction.Commit();
                    return newCacheKey.Value;
                }
            }
            finally
            {
                semaphore.Release();
            }

            // Reached only when the re-read found a value committed by another caller while this
            // one waited.
            return value;
        }
    }

    public async Task<string> GetAsync(CacheKeyId key, CancellationToken cancellationToken)
    {
        using (var transaction = await store.BeginTransactionAsync(nameof(CacheKeyRetriever) + "." + nameof(Get), cancellationToken, IsolationLevel.ReadCommitted))
        {
            var value = await transaction.Query<CacheKey>()
                .Where(x => x.KeyId == key)
                .OrderByDescending(x => x.CreatedAt)
                .Select(x => x.Value)
                .FirstOrDefaultAsync(cancellationToken);

            if (value is not null)
                return value;

            // Taken before the try, so a wait ended by cancellation releases nothing it never took.
            await semaphore.WaitAsync(cancellationToken);

            try
            {
                // Double-check after acquiring the lock, in case of a race with a concurrent consumer
                value = await transaction.Query<CacheKey>()
                    .Where(x => x.KeyId == key)
                    .OrderByDescending(x => x.CreatedAt)
                    .Select(x => x.Value)
                    .FirstOrDefaultAsync(cancellationToken);

                if (value is null)
                {
                    var newCacheKey = new CacheKey(await idAllocator.AllocateIdAsync<CacheKey, string>(cancellationToken),
                        key,
                        clock.GetUtcTime());

                    await transaction.InsertAsync(newCacheKey, cancellationToken);
                    await transaction.CommitAsync(cancellationToken);
                    return newCacheKey.Value;
                }
            }
            finally
            {
                semaphore.Release();
            }

            return value;
        }
    }
}
