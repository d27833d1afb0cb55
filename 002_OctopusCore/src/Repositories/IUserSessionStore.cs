/*
 * Creates, reads, refreshes and revokes user sessions, each asynchronously with cancellation.
 * Creating and refreshing take a valid-to date, and revoking takes a revoke date.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Model.UserSessions;
using Octopus.Data.Model.User;

namespace Octopus.Core.Repositories
{
    public interface IUserSessionStore
    {
        Task<UserSession> CreateUserSession(IUser user, DateTimeOffset validToDate, CancellationToken cancellationToken);
        /// <summary>
        /// Only this lookup may return null. Create, refresh and revoke always return a session.
        /// </summary>
        Task<UserSession?> GetUserSessionOrDefault(UserSessionId userSessionId, CancellationToken cancellationToken);
        Task<UserSession> TryRefreshUserSession(UserSessionId userSessionId, DateTimeOffset validToDate, CancellationToken cancellationToken);
        Task<UserSession> TryRevokeUserSession(UserSessionId userSessionId, DateTimeOffset revokeDate, CancellationToken cancellationToken);
    }
}
