/*
 * Declares the asynchronous calls to a GitHub App backend. They build authorize and installation
 * URLs, exchange a code and code verifier for an app token, and refresh that token. They also
 * create, read and modify connections and issue tokens for them. Existing connections are
 * addressed by GitHubAppExternalConnectionId, while CreateConnection starts from a
 * GitHubAppInstallationId.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.AppClientContracts;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Data.Model;

namespace Octopus.Core.Features.GitHub
{
    public interface IGitHubAppClient
    {
        /// <summary>
        /// codeChallenge and codeChallengeMethod pair with the codeVerifier later passed to
        /// GetAppTokenForCode, following the OAuth PKCE scheme.
        /// </summary>
        Task<GetAppAuthorizeUrlResponse> GetAppAuthorizeUrl(string redirectUri, string codeChallenge, string codeChallengeMethod, CancellationToken cancellationToken);
        Task<GetAppTokenForCodeResponse> GetAppTokenForCode(string code, string codeVerifier, CancellationToken cancellationToken);
        /// <summary>
        /// The refresh token travels as a SensitiveString, while the access tokens passed to
        /// CreateConnection and ModifyConnection are plain strings.
        /// </summary>
        Task<RefreshAppTokenResponse> RefreshAppToken(SensitiveString refreshToken, CancellationToken cancellationToken);
        Task<GetConnectionResponse> GetConnection(GitHubAppExternalConnectionId connectionId, CancellationToken cancellationToken);
        Task<AddConnectionResponse> CreateConnection(GitHubAppInstallationId installationId, string[] repositoryIds, string accessToken, CancellationToken cancellationToken);
        Task ModifyConnection(GitHubAppExternalConnectionId connectionId, string[] repositoryIds, string accessToken, CancellationToken cancellationToken);
        Task<CreateTokenForConnectionResponse> CreateTokenForConnection(GitHubAppExternalConnectionId connectionId, CancellationToken cancellationToken);
        Task<GetAppAuthorizeUrlResponse> GetInstallationUrl(string redirectUri, CancellationToken cancellationToken);
    }
}
