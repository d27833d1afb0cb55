/*
 * Writes a list of GitHubRepository details to a cache and reads back the entries matching a list
 * of repository id strings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.GitHub
{
    public interface IGitHubRepositoryCacheService
    {
        Task UpdateRepositoryDetails(IReadOnlyList<GitHubRepository> repositories, CancellationToken cancellationToken);
        Task<IReadOnlyList<GitHubRepository>> GetRepositoryDetailsFromCache(IReadOnlyList<string> repositoryIds, CancellationToken cancellationToken);
    }
}
