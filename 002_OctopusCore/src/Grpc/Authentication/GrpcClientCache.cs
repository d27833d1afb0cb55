/*
 * Caches gRPC client records loaded from the relational store, keyed by client id. On a miss it
 * opens a transaction, queries the one matching client without change tracking, and caches the
 * result for a fixed ten minutes. Remove evicts the entry so the next lookup reads the store
 * again.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Grpc;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Authentication
{
    public class GrpcClientCache : IGrpcClientCache
    {
        private static readonly TimeSpan CacheItemExpiryDuration = TimeSpan.FromMinutes(10);
        private readonly IMemoryCache cache;
        private readonly ILogger logger;
        private readonly IRawRelationalStore rawRelationalStore;

        public GrpcClientCache(IMemoryCache cache, ILogger logger, IRawRelationalStore rawRelationalStore)
        {
            this.cache = cache;
            this.logger = logger;
            this.rawRelationalStore = rawRelationalStore;
        }

        public async Task<GrpcClient> TryGetGrpcClient(GrpcClientId clientId, CancellationToken cancellationToken)
        {
            var cacheKey = GetCacheKey(clientId);
            logger.Verbose("Hitting GrpcClientCache for key {Key}", cacheKey);
            // A null result (no such client) is cached as well, so lookups return null until
            // expiry or Remove. GetOrCreateAsync does not lock, so two misses at the same moment
            // may both query the store.
            return await cache.GetOrCreateAsync(cacheKey, async entry =>
            {
                logger.Verbose("Cache miss, finding gRPC Client in store");
                // Absolute expiry means an entry is dropped ten minutes after it was loaded, even
                // if it is read often.
                entry.AbsoluteExpirationRelativeToNow = CacheItemExpiryDuration;

                await using var transaction = await rawRelationalStore.BeginTransactionAsync(nameof(TryGetGrpcClient), cancellationToken);
                // SingleOrDefaultAsync throws if more than one row has the same client id.
                return await transaction.Query<GrpcClient>().Where(agent => agent.ClientId == clientId).AsNoTracking().SingleOrDefaultAsync(cancellationToken);
            });
        }

        public void Remove(GrpcClientId clientId)
        {
            var cacheKey = GetCacheKey(clientId);
            cache.Remove(cacheKey);
        }

        /// <summary>
        /// Public so other code can build the same key. For example, client id abc gives
        /// "GrpcClientCache-abc".
        /// </summary>
        public static string GetCacheKey(GrpcClientId clientId)
        {
            return $"{nameof(GrpcClientCache)}-{clientId}";
        }
    }
}
