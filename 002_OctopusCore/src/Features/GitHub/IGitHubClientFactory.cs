/*
 * Builds Octokit objects asynchronously: a raw IConnection, or an IGitHubClient from either a
 * SensitiveString token or Octokit Credentials.
 */
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Data.Model;

namespace Octopus.Core.Features.GitHub
{
    public interface IGitHubClientFactory
    {
        Task<IConnection> CreateGitHubConnection(CancellationToken cancellationToken);
        Task<IGitHubClient> CreateGitHubClient(SensitiveString token, CancellationToken cancellationToken);
        Task<IGitHubClient> CreateGitHubClient(Credentials credentials, CancellationToken cancellationToken);
    }
}
