/*
 * Creates, loads, extends and revokes user sessions, keeping the relational store and
 * IUserSessionCache in step. Each write opens its own transaction and touches the cache only after
 * the commit succeeds, so a failed commit never leaves the cache ahead of the database. Lookups go
 * through the cache, whose loader reads the store. The lookup and the Try methods turn
 * cancellation and their expected failure cases into a null result instead of an exception.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.UserSessions;
using Octopus.Core.Model.UserSessions.Events;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Data.Model.User;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Repositories
{
    public class UserSessionStore : IUserSessionStore
    {
        private readonly IRawRelationalStore relationalStore;
        private readonly IIdAllocator idAllocator;
        private readonly ILogger logger;
        private readonly IClock clock;
        private readonly IUserSessionCache userSessionCache;
        private readonly ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider;

        public UserSessionStore(IRawRelationalStore relationalStore,
            IIdAllocator idAllocator,
            ILogger logger,
            IClock clock,
            IUserSessionCache userSessionCache,
            ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider)
        {
            this.relationalStore = relationalStore;
            this.idAllocator = idAllocator;
            this.logger = logger;
            this.clock = clock;
            this.userSessionCache = userSessionCache;
            this.unitOfWorkExecutorProvider = unitOfWorkExecutorProvider;
        }

        public async Task<UserSession> CreateUserSession(IUser user, DateTimeOffset validToDate, CancellationToken cancellationToken)
        {
            using var transaction = await relationalStore.BeginTransactionAsync(nameof(CreateUserSession), cancellationToken);

            var id = await idAllocator.AllocateIdAsync<UserSession, UserSessionId>(cancellationToken);
            var userSession = new UserSession(id, user, validToDate);
            // LastModified is stamped with the clock's UTC time on every write in this class.
            userSession.BumpLastModified(clock.GetUtcTime());

            await transaction.InsertAsync(userSession, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // Returns the instance handed back by the cache, not the local one.
            return userSessionCache.UpdateCachedUserSession(userSession);
        }

        public async Task<UserSession?> GetUserSessionOrDefault(UserSessionId userSessionId, CancellationToken cancellationToken)
        {
            try
            {
                // The loader opens its own transaction using the token the cache passes to it.
                var userSession = await userSessionCache.GetOrAddCachedUserSession(userSessionId, async ct =>
                {
                    using var transaction = await relationalStore.BeginTransactionAsync(nameof(GetUserSessionOrDefault), ct);
                    // LoadRequiredAsync throws EntityNotFoundException for an unknown ID. The
                    // catch below turns that into null with a verbose log.
                    return await transaction.LoadRequiredAsync<UserSession, UserSessionId>(userSessionId, ct);
                }, cancellationToken);
                return userSession;
            }
            catch (EntityNotFoundException e)
            {
                logger.Verbose(e, "Failed to find user session with the ID - {UserSessionId}", userSessionId);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns null, as if the session did not exist.
                return null;
            }
        }

        public async Task<UserSession?> TryRefreshUserSession(UserSessionId userSessionId, DateTimeOffset validToDate, CancellationToken cancellationToken)
        {
            try
            {
                using var transaction = await relationalStore.BeginTransactionAsync(nameof(TryRefreshUserSession), cancellationToken);
                var userSession = await transaction.LoadAsync<UserSession, UserSessionId>(userSessionId, cancellationToken);

                // Refresh only extends a session. A new date earlier than the current ValidToDate
                // returns null, while an equal or later one is saved. For a session valid to
                // 10:00, a refresh to 09:00 is refused and a refresh to 11:00 is accepted.
                if (userSession == null || validToDate < userSession.ValidToDate)
                    return null;

                userSession.ChangeValidToDate(validToDate);
                userSession.BumpLastModified(clock.GetUtcTime());
                transaction.Update(userSession);
                await transaction.CommitAsync(cancellationToken);
                return userSessionCache.UpdateCachedUserSession(userSession);
            }
            catch (Exception e) when (e is DbUpdateConcurrencyException)
            {
                // Two requests refreshing the same session can race. The loser's
                // DbUpdateConcurrencyException returns null instead of failing the request.
                logger.Verbose(e, "Failed to update UserSession, this is likely due to multiple concurrent API requests trying to perform the update.");
                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        public async Task<UserSession?> TryRevokeUserSession(UserSessionId userSessionId, DateTimeOffset revokeDate, CancellationToken cancellationToken)
        {
            try
            {
                using var transaction = await relationalStore.BeginTransactionAsync(nameof(TryRevokeUserSession), cancellationToken, IsolationLevel.ReadCommitted);
                var userSession = await transaction.LoadAsync<UserSession, UserSessionId>(userSessionId, cancellationToken);

                // A revoke date later than ValidToDate returns null, so a session whose validity
                // ends before the revoke date is left as it is.
                if (userSession == null || revokeDate > userSession.ValidToDate)
                    return null;

                userSession.RevokeSession(revokeDate);
                userSession.BumpLastModified(clock.GetUtcTime());
                transaction.Update(userSession);
                await transaction.CommitAsync(cancellationToken);

                // The cache entry is dropped only after the commit, so the next
                // GetUserSessionOrDefault goes through its loader and sees the revoked session.
                userSessionCache.InvalidateCachedSession(userSession.Id);

                // The revoked event is published in a separate system-scoped unit of work after
                // the commit. If that step is cancelled, the method returns null even though the
                // revoke is already saved and the cache entry dropped.
                await unitOfWorkExecutorProvider.GetExecutor().Execute<IDomainEventBroker>(async (mediator, ct) =>
                {
                    await mediator.Publish<UserSessionRevokedDomainEvent>(new UserSessionRevokedDomainEvent(userSession), ct);
                }, cancellationToken, nameof(TryRevokeUserSession));

                // Returns the session as loaded and changed here, not a cached copy.
                return userSession;
            }
            catch (Exception e) when (e is DbUpdateConcurrencyException)
            {
                logger.Verbose(e, "Failed to update UserSession, this is likely due to multiple concurrent API requests trying to perform the update.");
                return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }
    }
}
