/*
 * Asynchronously gets or registers this instance, returning a GitHubAppRegistrationId, and
 * separately deregisters it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub
{
    public interface IGitHubAppRegistrationService
    {
        Task<GitHubAppRegistrationId> GetOrRegisterInstance(CancellationToken cancellationToken);
        Task DeregisterInstance(CancellationToken cancellationToken);
    }
}
