/*
 * Revokes every session of one user. Under a cluster-wide mutex it marks the user record as
 * revoked and saves it. It then finds that user's sessions that are still valid now, and for each
 * one it revokes it, saves it, drops it from the session cache and publishes an event. A final
 * event reports the modified user.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Users.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.UserSessions;
using Octopus.Core.Model.UserSessions.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Users.Events;
using Octopus.Core.Persistence;
using Octopus.Core.Threading;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using UserId = CalvaDor.MessageContracts.Features.Users.UserId;

namespace Octopus.Core.Features.Users;

public class RevokeUserSessionsCommandHandler(
    IDocumentStore<User, UserId> userStore,
    IDocumentStore<UserSession, UserSessions.MessageContracts.UserSessionId> userSessionDocumentStore,
    IUserSessionCache userSessionCache,
    IDomainEventBroker domainEventBroker,
    INonThrottledClusterWideMutex mutex,
    DisposableCollection disposables,
    Time.IClock clock)
    : IHandleCommand<RevokeUserSessionsCommand, RevokeUserSessionsResponse>
{
    public async Task<RevokeUserSessionsResponse> Handle(RevokeUserSessionsCommand command, CancellationToken cancellationToken)
    {
        // Since we are updating the user and finding their (partition specific) active sessions, do this in a mutex.
        disposables.Add(await mutex.Acquire("UserAndTeamCreationAndModification", cancellationToken));
        var user = await userStore.GetAsync(command.UserId, cancellationToken);
        user.RevokeSessions(clock.GetLocalTime());
        await userStore.Update(user, cancellationToken);

        // This runs only after the user update has been saved, so the user record is revoked
        // before any individual session is.
        await RevokeActiveSessions(user.Id, cancellationToken);

        await domainEventBroker.Publish(new UserModifiedDomainEvent(user), cancellationToken);
        return new();
    }

    async Task RevokeActiveSessions(CalvaDor.MessageContracts.Features.Users.UserId userId, CancellationToken cancellationToken)
    {
        var now = clock.GetUtcTime();
        // Only sessions whose ValidToDate is later than now count as active. For example, with now
        // at 12:00, a session valid to 11:59 is skipped and one valid to 13:00 is revoked.
        var activeSessions = await userSessionDocumentStore.Query()
            .Where(us => us.UserId == userId && us.ValidToDate > now)
            .ToListAsync(cancellationToken);
        foreach (var session in activeSessions)
        {
            session.RevokeSession(now);
            await userSessionDocumentStore.Update(session, cancellationToken);
            // The cache entry is invalidated after the store update, so later lookups read the
            // revoked session rather than a cached copy.
            userSessionCache.InvalidateCachedSession(session.Id);
            await domainEventBroker.Publish(new UserSessionRevokedDomainEvent(session), cancellationToken);
        }
    }
}
