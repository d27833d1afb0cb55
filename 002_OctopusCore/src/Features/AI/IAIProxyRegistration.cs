/*
 * Ensures AI proxy registration asynchronously and returns a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.AI;

public interface IAIProxyRegistration
{
    Task<bool> EnsureRegistered(CancellationToken cancellationToken);
}
