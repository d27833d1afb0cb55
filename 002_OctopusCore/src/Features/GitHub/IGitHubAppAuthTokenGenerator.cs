/*
 * Produces token strings asynchronously: an authentication token tied to a
 * GitHubAppRegistrationId, and a registration token that needs no id.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub
{
    public interface IGitHubAppAuthTokenGenerator
    {
        Task<string> GenerateAuthenticationToken(GitHubAppRegistrationId registrationId, CancellationToken cancellationToken);
        Task<string> GenerateRegistrationToken(CancellationToken cancellationToken);
    }
}
