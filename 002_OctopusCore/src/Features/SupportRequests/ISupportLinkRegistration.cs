/*
 * Makes sure a support link is registered, returning a bool as the result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.SupportRequests;

public interface ISupportLinkRegistration
{
    Task<bool> EnsureRegistered(CancellationToken cancellationToken);
}
