/*
 * Caches two things in an IMemoryCache for ten minutes: the principal built for a user and
 * authentication source, and the user found for an identification token. That cache cannot be
 * enumerated, so every key handed to it is also recorded in cachedKeys, guarded by a lock on the
 * set itself, and the InvalidateFor methods remove entries by matching key text. Each key starts
 * with a prefix fetched from the cache key retriever on every call, followed by the token or by
 * the user id and source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core;
using Octopus.Core.Authentication;
using Octopus.Core.Infrastructure.Caching;
using Octopus.Core.Model.Users;
using Octopus.Core.Repositories;
using Octopus.Core.Security;
using Octopus.Data.Model.User;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace CalvaDor.Web.Infrastructure.Authentication;

public class WebAuthCache : IWebAuthCache
{
    private static readonly TimeSpan TenMinutes = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Keys that may be live in the memory cache; each is added before its lookup and pruned by
    /// eviction callbacks and by RemoveFromCacheWhere.
    /// </summary>
    readonly HashSet<string> cachedKeys = new();
    readonly IMemoryCache cache;
    readonly IUserQuerier userQuerier;
    readonly IOctopusPrincipalLoader octopusPrincipalLoader;

    /// <summary>
    /// Identifies this cache to the key retriever, which supplies the key prefix.
    /// </summary>
    public CacheKeyId CacheKeyId { get; } = new("WebAuthCache");

    readonly ICacheKeyRetriever cacheKeyRetriever;
    readonly ILogger logger;

    public WebAuthCache(
        IMemoryCache cache,
        IUserQuerier userQuerier,
        IOctopusPrincipalLoader octopusPrincipalLoader,
        ICacheKeyRetriever cacheKeyRetriever,
        ILogger logger)
    {
        this.cache = cache;
        this.userQuerier = userQuerier;
        this.octopusPrincipalLoader = octopusPrincipalLoader;
        this.cacheKeyRetriever = cacheKeyRetriever;
        this.logger = logger;
    }

    void AfterCacheEntryEvicted(object key, object? value, EvictionReason reason, object? state)
    {
        lock (cachedKeys)
        {
            // An eviction callback can run after a fresh entry has been stored under the same key,
            // so the key stays tracked while anything is cached under it.
            if (key is string k && !cache.TryGetValue(k, out _)) cachedKeys.Remove(k);
        }
    }

    public async Task<OctopusPrincipal> GetPrincipalFor(IUser user, AuthenticationSourceDescriptor sourceDescriptor, CancellationToken cancellationToken)
    {
        #pragma warning disable CS8073
        using var activity = ActivitySources.Default.StartActivity("WebAuthCache GetPrincipalFor");
        #pragma warning restore CS8073
        // Starts as hit and becomes miss only when the factory below runs.
        activity?.SetTag("octopus.cache", "hit");
        
        var cacheKey = await BuildCacheKeyFromAuthenticationSource(user.Id, sourceDescriptor, cancellationToken);

        logger.Verbose("Using cache key {CacheKey} for user {UserId} ({UserName})", cacheKey, user.Id, user.DisplayName);
        
        lock (cachedKeys)
        {
            // Add returns false when the key is already tracked, so the log reports tracking state
            // rather than whether the cache still holds a value.
            var diagnosticMessage = cachedKeys.Add(cacheKey) ? "missing" : "present";
            logger.Verbose("Cache key {CacheKey} is {State}", cacheKey, diagnosticMessage);
        }

        var principal = await cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            activity?.SetTag("octopus.cache", "miss");
            logger.Verbose("Building new principal for user {UserId} ({UserName})", user.Id, user.DisplayName);
            
            // Expiry is absolute: an entry lives ten minutes from creation however often it is
            // read.
            entry.AbsoluteExpirationRelativeToNow = TenMinutes;
            entry.RegisterPostEvictionCallback(AfterCacheEntryEvicted);
            return await GetPrincipalForUser(user, sourceDescriptor, cancellationToken);
        });
        
        logger.Verbose("Retrieved principal {PrincipalId} ({PrincipalName}) for user {UserId} ({UserName}) with authorization hash {AuthorizationHash}, established with {EstablishedWith}",
            principal!.Id, principal.DisplayName, user.Id, user.DisplayName, principal.AuthorizationHash, principal.EstablishedWith);

        return principal;
    }
    
    public async Task<IUser?> GetUserForIdentificationToken(Guid identificationToken, CancellationToken cancellationToken)
    {
        #pragma warning disable CS8073
        using var activity = ActivitySources.Default.StartActivity("WebAuthCache GetUserForIdentificationToken");
        #pragma warning restore CS8073
        activity?.SetTag("octopus.cache", "hit");
        var cacheKey = await BuildCacheKeyFromIdentificationToken(identificationToken, cancellationToken);
        
        logger.Verbose("Using cache key {CacheKey} for identification token {Token}", cacheKey, identificationToken);
        lock (cachedKeys)
        {
            // The key is tracked before the lookup so RemoveFromCacheWhere can find the entry once
            // it exists.
            cachedKeys.Add(cacheKey);
        }

        var user = await cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            activity?.SetTag("octopus.cache", "miss");
            logger.Verbose("Querying user for identification token {Token}", identificationToken);
            entry.AbsoluteExpirationRelativeToNow = TenMinutes;
            entry.RegisterPostEvictionCallback(AfterCacheEntryEvicted);
            // A null result is stored like any other value, so an unknown token keeps returning
            // null until expiry or invalidation.
            return await userQuerier.GetByIdentificationTokenAsync(identificationToken, cancellationToken);
        });

        if (user == null)
            logger.Verbose("No user found for identification token {Token}", identificationToken);
        else
            logger.Verbose("Retrieved user {UserId} ({UserName}) for identification token {Token}", user.Id, user.DisplayName, identificationToken);
        
        return user;
    }

    public void InvalidateFor(IUser user)
    {
        logger.Verbose("Invalidating authentication cache for user {UserId}", user.Id);

        var userId = user.Id;
        // Matching is by substring anywhere in a key, so the token removes its token entry and the
        // id removes every principal entry for this user, whatever the source.
        RemoveFromCacheWhere(key => key.Contains(user.IdentificationToken.ToString()));
        RemoveFromCacheWhere(key => key.Contains(userId.Value));
    }

    public void InvalidateFor(Extensibility.Authentication.HostServices.IOctopusPrincipal principal)
    {
        logger.Verbose("Invalidating authentication cache for user {PrincipalId}", principal.Id);

        // Same removal as for a user, using the principal's token and id string.
        RemoveFromCacheWhere(key => key.Contains(principal.IdentificationToken.ToString()));
        RemoveFromCacheWhere(key => key.Contains(principal.Id));
    }

    async Task<OctopusPrincipal> GetPrincipalForUser(IUser user, AuthenticationSourceDescriptor authenticationSource, CancellationToken cancellationToken)
    {
        logger.Verbose("Loading permissions for user {Username}", user.Username);
        
        var principal = await octopusPrincipalLoader.GetPrincipalForUser(user, authenticationSource, cancellationToken)!;
        return principal;
    }

    /// <summary>
    /// Fetched on every key build; if the retriever returns a different prefix, new lookups miss
    /// and older entries stay until they expire or are removed.
    /// </summary>
    async Task<string> CacheKeyPrefix(CancellationToken cancellationToken)
    {
        return await cacheKeyRetriever.GetAsync(CacheKeyId, cancellationToken);
    }

    async Task<string> BuildCacheKeyFromIdentificationToken(Guid identificationToken, CancellationToken cancellationToken)
    {
        var cacheKeyPrefix = await CacheKeyPrefix(cancellationToken);

        return $"{cacheKeyPrefix}-{identificationToken}";
    }

    async Task<string> BuildCacheKeyFromAuthenticationSource(UserId userId, AuthenticationSourceDescriptor sourceDescriptor, CancellationToken cancellationToken)
    {
        var cacheKeyPrefix = await CacheKeyPrefix(cancellationToken);

        // With prefix P, user U1 and a source of type Cookie established with X, the key is
        // P-U1-Cookie-X.
        return $"{cacheKeyPrefix}-{userId}-{ToCacheKey(sourceDescriptor)}";
    }

    static string ToCacheKey(AuthenticationSourceDescriptor sourceDescriptor)
    {
        return $"{sourceDescriptor.AuthenticationType}-{sourceDescriptor.EstablishedWith}";
    }

    public void RemoveFromCacheWhere(Predicate<string> keyPredicate)
    {
        //clean out our list of cached keys, then clean the underlying cache
        List<string> keysToRemove;
        // Matching keys are taken out of the tracked set under the lock, then removed from the
        // memory cache outside it, so eviction callbacks, which take the same lock, are not held
        // up by this loop.
        lock (cachedKeys)
        {
            keysToRemove = cachedKeys.Where(s => keyPredicate(s)).ToList();
            logger.Verbose("Removing {Keys} from the cache", keysToRemove);
            foreach (var cachedKey in keysToRemove)
            {
                cachedKeys.Remove(cachedKey);
            }
        }
        foreach (var cacheKey in keysToRemove)
        {
            cache.Remove(cacheKey);
        }
    }
}
