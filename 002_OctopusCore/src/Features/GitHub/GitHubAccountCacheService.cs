/*
 * Caches GitHub account details for each app installation in a document store, matched by
 * installation id. UpdateConnectionDetails adds a new entry when none matches. Otherwise it edits
 * the first match and writes it back only when something changed. Deletion removes every match.
 * The single-id read returns the first match or null, and the list read returns a dictionary keyed
 * by installation id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.GitHub;

public class GitHubAccountCacheService : IGitHubAccountCacheService
{
    readonly IDocumentStore<GitHubAccountCacheEntry, GitHubAccountCacheEntryId> cacheDocumentStore;

    public GitHubAccountCacheService(IDocumentStore<GitHubAccountCacheEntry, GitHubAccountCacheEntryId> cacheDocumentStore)
    {
        this.cacheDocumentStore = cacheDocumentStore;
    }

    public async Task UpdateConnectionDetails(GitHubAppInstallationId installationId, string accountId, string accountLogin, string accountAvatarUrl, string? accountType, bool allRepositories, CancellationToken cancellationToken)
    {
        var entry = await cacheDocumentStore.Query().Where(x => x.InstallationId == installationId).FirstOrDefaultAsync(cancellationToken);

        if (entry is null)
        {
            // The id is allocated before the entry is built because the entry's constructor takes
            // it.
            var id = await cacheDocumentStore.AllocateId(cancellationToken);
            entry = new GitHubAccountCacheEntry(id, installationId, accountId, accountLogin, accountAvatarUrl, accountType, allRepositories);
            await cacheDocumentStore.Add(entry, cancellationToken);
        }
        else
        {
            // ChangeAccountDetails reports whether any value differed, so an unchanged entry costs
            // no store write.
            if (entry.ChangeAccountDetails(accountId, accountLogin, accountAvatarUrl, accountType, allRepositories))
            {
                await cacheDocumentStore.Update(entry, cancellationToken);
            }
        }
    }

    public async Task DeleteConnectionDetails(GitHubAppInstallationId installationId, CancellationToken cancellationToken)
    {
        // Every matching entry is removed, not only the first, so any duplicates for the
        // installation go too. An empty result does nothing.
        var existingEntries = await cacheDocumentStore.Query().Where(x => x.InstallationId == installationId).ToListAsync(cancellationToken);
        if (existingEntries.Any())
        {
            foreach (var existingEntry in existingEntries)
            {
                await cacheDocumentStore.Remove(existingEntry, cancellationToken);
            }
        }
    }

    public async Task<GitHubAccountCacheEntry?> GetConnectionDetails(GitHubAppInstallationId installationId, CancellationToken cancellationToken)
    {
        // Gives null when nothing matches. If several entries match, only the first the query
        // yields is returned.
        var entry = await cacheDocumentStore.Query().Where(x => x.InstallationId == installationId).FirstOrDefaultAsync(cancellationToken);
        return entry;
    }

    public async Task<IReadOnlyDictionary<GitHubAppInstallationId, GitHubAccountCacheEntry>> GetConnectionDetails(IReadOnlyList<GitHubAppInstallationId> installationIds, CancellationToken cancellationToken)
    {
        // Ids with no cached entry are absent from the result rather than mapped to null.
        return await cacheDocumentStore.Query().Where(x => installationIds.Contains(x.InstallationId)).ToDictionaryAsync(x => x.InstallationId, cancellationToken);
    }
}
