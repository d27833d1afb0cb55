/*
 * Handles the current user's GitHub App token. Callers can read it as a GitHubAppToken or a
 * SensitiveString, get a ready IGitHubClient, refresh or clear the token, and fetch user details.
 */
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Model.GitHub;
using Octopus.Data.Model;

namespace Octopus.Core.Features.GitHub
{
    public interface IGitHubAppUserTokenService
    {
        Task<GitHubAppToken?> GetCurrentUserToken(CancellationToken cancellationToken);
        Task<IGitHubClient> GetUserClient(CancellationToken cancellationToken);
        Task<SensitiveString?> GetUserToken(CancellationToken cancellationToken);
        /// <summary>
        /// clearOnFailure defaults to false, so callers must opt in explicitly.
        /// </summary>
        Task<SensitiveString> RefreshUserToken(GitHubAppToken token, CancellationToken cancellationToken, bool clearOnFailure = false);
        Task ClearUserToken(CancellationToken cancellationToken);
        /// <summary>
        /// userToken is nullable here, unlike the token that RefreshUserToken takes.
        /// </summary>
        Task<GitHubUserDetails> GetUserDetails(SensitiveString? userToken, CancellationToken cancellationToken);
    }
}
