/*
 * Deletes, asynchronously, the connection with a given GitHubAppConnectionId. The type parameter
 * restricts the service to one GitHubAppConnection subtype.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub
{
    public interface IDeleteGitHubAppConnectionByIdService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
    {
        Task DeleteConnectionById(GitHubAppConnectionId id, CancellationToken cancellationToken);
    }
}
