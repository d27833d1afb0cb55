/*
 * Declares the GitHub App operations other code relies on: building Octokit clients and getting or
 * refreshing access tokens, either for a stored app connection or for the current user, plus
 * reading user details from a token.
 */
using Octopus.Core.Model.GitHub;
using Octopus.Data.Model;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octokit;

namespace Octopus.Core.Features.GitHub;

public interface IGitHubAppService
{
    Task<IGitHubAppClient> GetGitHubWebAppClient(CancellationToken cancellationToken);
    Task<IGitHubClient> GetConnectionClient(GitHubAppConnectionId connectionId, CancellationToken cancellationToken);
    /// <summary>
    /// The result may be null, while GetConnectionTokenUnrestricted returns a non-nullable token.
    /// </summary>
    Task<SensitiveString?> GetConnectionToken(GitHubAppConnectionId connectionId, CancellationToken cancellationToken);
    Task<SensitiveString> GetConnectionTokenUnrestricted(GitHubAppConnectionId connectionId, CancellationToken cancellationToken);
    Task<SensitiveString> RefreshConnectionToken(GitHubAppConnection connection, CancellationToken cancellationToken);
    Task<GitHubAppToken> GetCurrentUserToken(CancellationToken cancellationToken);
    Task<IGitHubClient> GetUserClient(CancellationToken cancellationToken);
    Task<SensitiveString?> GetUserToken(CancellationToken cancellationToken);
    /// <summary>
    /// clearOnFailure defaults to false, and the refreshed token may be null.
    /// </summary>
    Task<SensitiveString?> RefreshUserToken(GitHubAppToken token, CancellationToken cancellationToken, bool clearOnFailure = false);
    Task ClearUserToken(CancellationToken cancellationToken);
    Task<GitHubUserDetails> GetUserDetails(SensitiveString userToken, CancellationToken cancellationToken);
}
