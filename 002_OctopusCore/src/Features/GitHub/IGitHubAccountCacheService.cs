/*
 * Keeps cached account details for each GitHubAppInstallationId. Callers can update an entry with
 * account fields and an all-repositories flag, delete it, or read one entry or many at once.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;

#nullable enable
namespace Octopus.Core.Features.GitHub
{
    public interface IGitHubAccountCacheService
    {
        /// <summary>
        /// accountLogin is the only required account string, while the id, avatar URL and type may
        /// be null.
        /// </summary>
        Task UpdateConnectionDetails(GitHubAppInstallationId installationId, string? accountId, string accountLogin, string? accountAvatarUrl,
            string? accountType, bool allRepositories,
            CancellationToken cancellationToken);

        Task DeleteConnectionDetails(GitHubAppInstallationId installationId, CancellationToken cancellationToken);

        /// <summary>
        /// The single lookup may return null, while the batch overload returns a read-only
        /// dictionary keyed by installation id.
        /// </summary>
        Task<GitHubAccountCacheEntry?> GetConnectionDetails(GitHubAppInstallationId installationId, CancellationToken cancellationToken);

        Task<IReadOnlyDictionary<GitHubAppInstallationId, GitHubAccountCacheEntry>>
            GetConnectionDetails(IReadOnlyList<GitHubAppInstallationId> installationIds, CancellationToken cancellationToken);
    }
}
