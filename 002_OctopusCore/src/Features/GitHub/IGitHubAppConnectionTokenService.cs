/*
 * Gives access to a connection's GitHub credentials by GitHubAppConnectionId, either as a ready
 * Octokit IGitHubClient or as a SensitiveString token. It can also refresh the token for a given
 * connection.
 */
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Model.GitHub;
using Octopus.Data.Model;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub
{
    public interface IGitHubAppConnectionTokenService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
    {
        Task<IGitHubClient> GetConnectionClient(GitHubAppConnectionId connectionId, CancellationToken cancellationToken);
        Task<SensitiveString> GetConnectionToken(GitHubAppConnectionId connectionId, CancellationToken cancellationToken);
        
        Task<SensitiveString> GetConnectionTokenUnrestricted(GitHubAppConnectionId connectionId, CancellationToken cancellationToken);
        
        /// <summary>
        /// Takes the TGitHubAppConnection object itself rather than its id, unlike the other
        /// members.
        /// </summary>
        Task<SensitiveString> RefreshConnectionToken(TGitHubAppConnection connection, CancellationToken cancellationToken);
    }
}
