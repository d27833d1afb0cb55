/*
 * Asynchronously supplies the current user session id. The OrDefault suffix means callers must
 * handle a default result.
 */
using Octopus.Core.Features.UserSessions.MessageContracts;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Security
{
    public interface IUserSessionIdProvider
    {
        Task<UserSessionId> GetUserSessionIdOrDefault(CancellationToken cancellationToken);
    }
}
