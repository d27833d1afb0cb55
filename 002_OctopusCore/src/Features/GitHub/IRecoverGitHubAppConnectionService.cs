/*
 * Recovers a connection by GitHubAppConnectionId using a list of repository ids. Unlike
 * ModifyConnection, the id comes first.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub
{
    public interface IRecoverGitHubAppConnectionService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
    {
        Task RecoverConnection(GitHubAppConnectionId connectionId, IReadOnlyList<string> repositoryIds, CancellationToken cancellationToken);
    }
}
