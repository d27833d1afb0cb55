/*
 * Keeps user sessions in an in-memory cache keyed by the session id's value, with each entry
 * expiring one minute after it is written. Readers go through GetOrAddCachedUserSession, writers
 * replace entries with UpdateCachedUserSession, and InvalidateCachedSession drops an entry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Model.UserSessions;

namespace Octopus.Core.Authentication;

public class UserSessionCache : IUserSessionCache
{
    readonly IMemoryCache cache;

    static readonly TimeSpan CacheExpiry = TimeSpan.FromMinutes(1);

    public UserSessionCache(
        IMemoryCache cache)
    {
        this.cache = cache;
    }

    public UserSession UpdateCachedUserSession(UserSession userSession)
    {
        // Overwrites any existing entry, restarts the one-minute expiry, and returns the session
        // it was given.
        return cache.Set(userSession.Id.Value, userSession, CacheExpiry);
    }

    public async Task<UserSession> GetOrAddCachedUserSession(UserSessionId userSessionId,
        Func<CancellationToken, Task<UserSession>> userSessionRetriever,
        CancellationToken cancellationToken)
    {
        // The retriever runs only when the id is not already cached. Its result is stored with the
        // same one-minute absolute expiry.
        return await cache.GetOrCreateAsync(userSessionId.Value, async (entry) =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheExpiry;
            return await userSessionRetriever(cancellationToken);
        });
    }

    public void InvalidateCachedSession(UserSessionId userSessionId)
    {
        // Removing an id that is not cached does nothing.
        cache.Remove(userSessionId.Value);
    }
}
