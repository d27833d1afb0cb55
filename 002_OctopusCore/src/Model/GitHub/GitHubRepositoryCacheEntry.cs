/*
 * Caches a GitHub repository's ID, name and git URL. The entity may sit in the system partition,
 * skips automatic auditing and is unique per RepositoryId. Name and URL change only through
 * methods that compare ordinally and return false when the new value equals the stored one, so
 * callers can skip unchanged saves.
 */
using System;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using Octopus.Time;

namespace Octopus.Core.Model.GitHub
{
    [CanBeInSystemPartition]
    [SkipAutomaticAuditing]
    [UniqueConstraint("GitHubRepositoryCacheEntryUniquePerRepository", "A GitHub App repository cache entry already exists for this repository.", nameof(RepositoryId))]
    public class GitHubRepositoryCacheEntry : Aggregate, IId<GitHubRepositoryCacheEntryId>, IAmExcludedFromAuditFilterDocumentTypes
    {
        protected GitHubRepositoryCacheEntry() { }

        public GitHubRepositoryCacheEntry(GitHubRepositoryCacheEntryId id,
                                          string repositoryId,
                                          string name,
                                          string gitUrl)
        {
            Id = id;
            RepositoryId = repositoryId;
            Name = name;
            GitUrl = gitUrl;
        }

        public GitHubRepositoryCacheEntryId Id { get; private set; }
        public string RepositoryId { get; private set; }
        public string Name { get; private set; }
        public string GitUrl { get; private set; }

        /// <returns>True if the repository was successfully changed</returns>
        public bool ChangeRepositoryGitUrl(string gitUrl)
        {
            // Ordinal comparison is case-sensitive, so a URL that differs only in letter case
            // counts as a change and is stored.
            if (gitUrl.Equals(GitUrl, StringComparison.Ordinal))
            {
                return false;
            }

            GitUrl = gitUrl;
            return true;
        }

        /// <returns>True if the repository was successfully changed</returns>
        public bool ChangeRepositoryName(string name)
        {
            // Same rule as for the URL: an identical name returns false and leaves the entity
            // untouched.
            if (name.Equals(Name, StringComparison.Ordinal))
            {
                return false;
            }

            Name = name;
            return true;
        }
    }
}
