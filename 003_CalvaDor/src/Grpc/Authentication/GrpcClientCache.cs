/*
 * Caches gRPC client records in memory by client id. On a miss, the record is loaded from the
 * relational store and kept for ten minutes. TryGetGrpcClient and Remove both build their key with
 * GetCacheKey, so Remove evicts exactly the entry the lookup stored and the next lookup reads the
 * store again.
 */
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Grpc;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace CalvaDor.Grpc.Authentication;

public class GrpcClientCache
{
    private static readonly TimeSpan CacheItemExpiryDuration = TimeSpan.FromMinutes(10);
    private readonly IMemoryCache cache;
    private readonly ILogger logger;
    private readonly IRawRelationalStore rawRelationalStore;

    public GrpcClientCache(
        IMemoryCache cache,
        ILogger logger,
        IRawRelationalStore rawRelationalStore)
    {
        this.cache = cache;
        this.logger = logger;
        this.rawRelationalStore = rawRelationalStore;
    }

    public async Task<GrpcClient?> TryGetGrpcClient(GrpcClientId clientId,
        CancellationToken cancellationToken)
    {
        var key = GetCacheKey(clientId);
        logger.Verbose("Hitting GrpcClientCache for key {Key}", key);
        return await cache.GetOrCreateAsync(key, async entry =>
        {
            logger.Verbose("Cache miss, finding gRPC Client in store");
            // The expiry is absolute, so the entry is dropped ten minutes after creation however
            // often it is read.
            entry.AbsoluteExpirationRelativeToNow = CacheItemExpiryDuration;
            //this is a read only api so we dont need to commit, so we dont need to pass a logger
            using var tx =
                await rawRelationalStore.BeginTransactionAsync(nameof(TryGetGrpcClient), cancellationToken);
            // An unknown id yields null, and GetOrCreateAsync stores that null too. A client added
            // later stays unseen until the entry expires or Remove is called.
            return await tx.Query<GrpcClient>()
                .Where(agent => agent.ClientId == clientId)
                .AsNoTracking()
                .SingleOrDefaultAsync(cancellationToken);
        });
    }

    public void Remove(GrpcClientId clientId, CancellationToken cancellationToken)
    {
        var key = GetCacheKey(clientId);
        cache.Remove(key);
    }

    public static string GetCacheKey(GrpcClientId clientId)
    {
        // For example, the key is "GrpcClientCache-" followed by the id's string form.
        return $"{nameof(GrpcClientCache)}-{clientId}";
    }
}
