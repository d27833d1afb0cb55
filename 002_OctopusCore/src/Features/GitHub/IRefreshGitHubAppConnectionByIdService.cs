using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.GitHub;
using CalvaDor.MessageContracts.Features.GitHubAppConnections;

namespace Octopus.Core.Features.GitHub
{
    public interface IRefreshGitHubAppConnectionByIdService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
    {
        /// <summary>
        /// Refreshes the stored connection by its id.
        /// </summary>
        Task RefreshConnection(GitHubAppConnectionId id, CancellationToken cancellationToken);

    }
}
