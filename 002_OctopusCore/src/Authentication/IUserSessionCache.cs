/*
 * Caches user sessions by their id. GetOrAddCachedUserSession takes a retriever and a cancellation
 * token for loading a session, UpdateCachedUserSession replaces a cached entry and returns a
 * nullable session, and InvalidateCachedSession drops the entry for an id.
 */
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Model.UserSessions;

namespace Octopus.Core.Authentication;

public interface IUserSessionCache
{
    UserSession? UpdateCachedUserSession(UserSession userSession);

    Task<UserSession> GetOrAddCachedUserSession(UserSessionId userSessionId,
        Func<CancellationToken, Task<UserSession>> userSessionRetriever,
        CancellationToken cancellationToken);

    void InvalidateCachedSession(UserSessionId userSessionId);
}
