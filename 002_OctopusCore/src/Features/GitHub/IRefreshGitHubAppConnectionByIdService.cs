/*
 * Refreshes one connection, identified by GitHubAppConnectionId, asynchronously. The type
 * parameter restricts the service to a GitHubAppConnection subtype.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub
{
    public interface IRefreshGitHubAppConnectionByIdService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
    {
        Task RefreshConnection(GitHubAppConnectionId id, CancellationToken cancellationToken);

    }
}
