/*
 * Modifies an existing connection, identified by GitHubAppConnectionId, using a list of repository
 * ids. Note that the repository list comes before the id here.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub
{
    public interface IModifyGitHubAppConnectionService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
    {
        Task ModifyConnection(IReadOnlyList<string> repositoryIds, GitHubAppConnectionId connectionId, CancellationToken cancellationToken);
    }
}
