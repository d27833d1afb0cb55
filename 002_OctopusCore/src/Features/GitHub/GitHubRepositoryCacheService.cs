/*
 * Keeps a stored cache of GitHub repository names and git URLs, keyed by repository id, so details
 * can be read back without calling GitHub. UpdateRepositoryDetails loads the existing entries for
 * a batch in one query. It then adds entries that are missing and updates entries whose name or
 * URL changed. GetRepositoryDetailsFromCache reads entries back in the caller's order. Ids with no
 * entry come back as records that have only the id. Both methods use the store returned by
 * AsSystemRunner rather than the injected store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.GitHub;

public class GitHubRepositoryCacheService : IGitHubRepositoryCacheService
{
    readonly IDocumentStore<GitHubRepositoryCacheEntry, GitHubRepositoryCacheEntryId> cacheDocumentStore;

    public GitHubRepositoryCacheService(IDocumentStore<GitHubRepositoryCacheEntry, GitHubRepositoryCacheEntryId> cacheDocumentStore)
    {
        // Every query and write in this class goes through this wrapped store, not the store
        // passed to the constructor.
        this.cacheDocumentStore = cacheDocumentStore.AsSystemRunner();
    }

    public async Task UpdateRepositoryDetails(IReadOnlyList<GitHubRepository> repositories, CancellationToken cancellationToken)
    {
        var repositoryIds = repositories.Select(x => x.RepositoryId).ToList();

        // A single query fetches all cached entries for the batch, so the loop below matches them
        // in memory instead of querying once per repository.
        var repositoryCacheEntries = await cacheDocumentStore.Query()
            .Where(x => repositoryIds.Contains(x.RepositoryId))
            .ToListAsync(cancellationToken);

        foreach (var repository in repositories)
        {
            // Repositories without a name are skipped before the git URL check, so a nameless
            // repository with no URL does not throw.
            if (repository.RepositoryName is null)
                continue;

            if (repository.GitUrl is null)
            {
                // Throwing here stops the loop, but entries handled earlier in the batch have
                // already been added or updated.
                throw new InvalidOperationException("The repository " + repository.RepositoryName + " does not have a git url");
            }

            var cacheEntry = repositoryCacheEntries.FirstOrDefault(x => x.RepositoryId == repository.RepositoryId);

            if (cacheEntry is null)
            {
                cacheEntry = new GitHubRepositoryCacheEntry(await cacheDocumentStore.AllocateId(cancellationToken),
                                                            repository.RepositoryId,
                                                            repository.RepositoryName,
                                                            repository.GitUrl);
                await cacheDocumentStore.Add(cacheEntry, cancellationToken);
            }
            else if (cacheEntry.ChangeRepositoryName(repository.RepositoryName) | cacheEntry.ChangeRepositoryGitUrl(repository.GitUrl))
            {
                // The non-short-circuiting | above runs both Change calls, so a new name and a new
                // URL are both applied. A || would skip the URL change whenever the name changed.
                // The store is written only when either call returns true.
                await cacheDocumentStore.Update(cacheEntry, cancellationToken);
            }
        }
    }

    public async Task<IReadOnlyList<GitHubRepository>> GetRepositoryDetailsFromCache(IReadOnlyList<string> repositoryIds, CancellationToken cancellationToken)
    {
        // The result has one element per input id, in input order. For ids ["1","2"] with only "1"
        // cached, it returns (1, name, url) followed by (2, null, null).
        var repositoryCacheEntries = await cacheDocumentStore.Query().Where(x => repositoryIds.Contains(x.RepositoryId))
            .ToDictionaryAsync(x => x.RepositoryId, cancellationToken);

        return repositoryIds.Select(repositoryId => repositoryCacheEntries.TryGetValue(repositoryId, out var entry)
            ? new GitHubRepository(entry.RepositoryId, entry.Name, entry.GitUrl)
            : new GitHubRepository(repositoryId, null, null)).ToList();
    }
}
