/*
 * Answers two asynchronous yes-or-no questions: whether the GitHub App can be used, and whether
 * the trusted flow can be used.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.GitHub.Settings
{
    public interface IGitHubAppSettings
    {
        Task<bool> CanUseGitHubApp(CancellationToken cancellationToken);
        Task<bool> CanUseTrustedFlow(CancellationToken cancellationToken);
    }
}
