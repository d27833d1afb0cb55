/*
 * Stores, reads and deletes one code verifier for each user session and authorization server. Each
 * public method first finds the record through GetPkceCodeVerifier, so the current session decides
 * which record is touched. Update overwrites the verifier when a record exists. Otherwise it
 * creates a record linked to the current user and session, and it throws if no session can be
 * found.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Security.Pkce;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.UserSessions;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Security.Pkce;

public class PkceCodeVerifierRepository : IPkceCodeVerifierRepository
{
    readonly IOctopusPrincipalProvider principalProvider;
    readonly IUserSessionIdProvider userSessionIdProvider;

    /// <summary>
    /// Only the verifier store is written; the user and session stores are only read, to build new
    /// records.
    /// </summary>
    readonly IDocumentStore<PkceCodeVerifier, PkceCodeVerifierId> pkceCodeVerifierStore;
    readonly IReadOnlyDocumentStore<User, UserId> userStore;
    readonly IReadOnlyDocumentStore<UserSession, UserSessionId> userSessionStore;

    public PkceCodeVerifierRepository(
        IOctopusPrincipalProvider principalProvider,
        IUserSessionIdProvider userSessionIdProvider,
        IDocumentStore<PkceCodeVerifier, PkceCodeVerifierId> pkceCodeVerifierStore,
        IReadOnlyDocumentStore<User, UserId> userStore,
        IReadOnlyDocumentStore<UserSession, UserSessionId> userSessionStore
    )
    {
        this.principalProvider = principalProvider;
        this.userSessionIdProvider = userSessionIdProvider;

        this.pkceCodeVerifierStore = pkceCodeVerifierStore;
        this.userStore = userStore;
        this.userSessionStore = userSessionStore;
    }

    public async Task Update(PkceAuthorizationServer authorizationServer, string codeVerifier, CancellationToken cancellationToken)
    {
        var document = await GetPkceCodeVerifier(authorizationServer, cancellationToken);

        if (document is not null)
        {
            document.ChangeCodeVerifier(codeVerifier);

            await pkceCodeVerifierStore.Update(document, cancellationToken);
        }
        else
        {
            // A new record must be tied to a session, so a missing session stops creation with a
            // DomainException. The user id is read before that check but is only used after it.
            var userId = principalProvider.UserId;
            var userSessionId = await userSessionIdProvider.GetUserSessionIdOrDefault(cancellationToken);

            if (userSessionId is null)
            {
                throw new DomainException($"Invalid user session. Log in again and try to authorize to your {authorizationServer} account.");
            }

            var user = await userStore.GetAsync(userId, cancellationToken);
            var userSession = await userSessionStore.GetAsync(userSessionId, cancellationToken);

            // The id is taken from the store before the record is built, and the full user and
            // session documents are passed to the constructor.
            document = new PkceCodeVerifier(
                await pkceCodeVerifierStore.AllocateId(cancellationToken),
                user,
                userSession,
                authorizationServer,
                codeVerifier
            );

            await pkceCodeVerifierStore.Add(document, cancellationToken);
        }
    }

    public async Task<string?> Get(PkceAuthorizationServer authorizationServer, CancellationToken cancellationToken)
    {
        var document = await GetPkceCodeVerifier(authorizationServer, cancellationToken);

        // Returns null when this session has no record for the server, or when the record holds no
        // verifier value.
        return document?.CodeVerifier?.Value;
    }

    public async Task Remove(PkceAuthorizationServer authorizationServer, CancellationToken cancellationToken)
    {
        var document = await GetPkceCodeVerifier(authorizationServer, cancellationToken);

        // Removing with no matching record is not an error; nothing happens.
        if (document is not null)
        {
            await pkceCodeVerifierStore.Remove(document, cancellationToken, true);
        }
    }

    /// <summary>
    /// Returns the first record whose session id equals the current session's id and whose server
    /// matches; FirstOrDefaultAsync yields null when none match. Because the lookup uses the
    /// session id, a session with a different id cannot see records stored under another session.
    /// </summary>
    async Task<PkceCodeVerifier?> GetPkceCodeVerifier(PkceAuthorizationServer authorizationServer, CancellationToken cancellationToken)
    {
        var userSessionId = await userSessionIdProvider.GetUserSessionIdOrDefault(cancellationToken);

        return await pkceCodeVerifierStore
            .Query()
            .Where(x => x.UserSessionId == userSessionId && x.AuthorizationServer == authorizationServer)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
