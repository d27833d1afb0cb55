/*
 * Reads, changes and clears the stored GitHub App registration id, and reads the GitHub URLs and
 * header value, all asynchronously. AssertCanClearRegistration is a separate call from
 * ClearRegistrationId, and this interface does not tie the two together.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Model.GitHub
{
    public interface IGitHubAppConfigurationRepository
    {
        Task<GitHubAppRegistrationId> GetRegistrationId(CancellationToken cancellationToken);
        Task ChangeRegistrationId(GitHubAppRegistrationId id, CancellationToken cancellationToken);
        Task AssertCanClearRegistration(CancellationToken cancellationToken);
        Task ClearRegistrationId(CancellationToken cancellationToken);
        Task<string> GetGitHubAppUrl(CancellationToken cancellationToken);
        Task<string> GetGitHubUrl(CancellationToken cancellationToken);
        Task<string> GetGitHubHeaderValue(CancellationToken cancellationToken);
    }
}
