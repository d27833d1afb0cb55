/*
 * Looks up a connection by GitHubAppConnectionId and returns a GetGitHubAppConnectionByIdResult
 * rather than the TGitHubAppConnection itself. The type parameter only constrains the connection
 * subtype.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub
{
    public interface IGetGitHubAppConnectionByIdService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
    {
        Task<GetGitHubAppConnectionByIdResult> GetConnectionById(GitHubAppConnectionId id, CancellationToken cancellationToken);
    }
}
