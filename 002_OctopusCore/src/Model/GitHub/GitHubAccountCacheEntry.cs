/*
 * Holds cached details of the GitHub account behind one App installation. It is excluded from
 * automatic auditing, and a named unique constraint allows one entry per installation. The
 * constructor fills every field. After that, only ChangeAccountDetails alters the account fields,
 * and it reports whether anything changed so callers can skip a needless save.
 */
using System;
using Octopus.Core.Persistence.Auditing;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Data.Model;

namespace Octopus.Core.Model.GitHub
{
    [SkipAutomaticAuditing]
    [UniqueConstraint("GitHubAccountCacheEntryUniquePerInstallation", "A GitHub App installation cache entry already exists for this installation.", nameof(InstallationId))]
    public class GitHubAccountCacheEntry : Aggregate, IId<GitHubAccountCacheEntryId>, ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes
    {
        /// <summary>
        /// Parameterless constructor for the persistence layer to materialise stored entries; it
        /// sets nothing itself.
        /// </summary>
        protected GitHubAccountCacheEntry() { }

        public GitHubAccountCacheEntry(GitHubAccountCacheEntryId entryId, GitHubAppInstallationId installationId, string accountId, string accountLogin, string accountAvatarUrl, string accountType, bool allRepositories)
        {
            Id = entryId;
            AccountId = accountId;
            InstallationId = installationId;
            AccountLogin = accountLogin;
            AccountAvatarUrl = accountAvatarUrl;
            AccountType = accountType;
            AllRepositories = allRepositories;
        }

        public GitHubAccountCacheEntryId Id { get; private set; }
        public GitHubAppInstallationId InstallationId { get; private set; }
        public string? AccountId { get; private set; }
        public string? AccountLogin { get; private set; }
        public string? AccountAvatarUrl { get; private set; }
        public string? AccountType { get; private set; }
        public bool AllRepositories { get; private set; }

        /// <returns>True if the account details were successfully changed</returns>
        public bool ChangeAccountDetails(string accountId, string accountLogin, string accountAvatarUrl, string accountType, bool allRepositories)
        {
            // All five values must match exactly and case-sensitively for a no-op. If one field
            // differs, for example only AllRepositories going from false to true, all five are
            // rewritten and true is returned. Equals is called on the arguments, and a null stored
            // value never matches, so it always counts as a change.
            if (accountId.Equals(AccountId, StringComparison.Ordinal) &&
                accountLogin.Equals(AccountLogin, StringComparison.Ordinal) &&
                accountAvatarUrl.Equals(AccountAvatarUrl, StringComparison.Ordinal) &&
                accountType.Equals(AccountType, StringComparison.Ordinal) &&
                allRepositories == AllRepositories)
            {
                return false;
            }

            AccountId = accountId;
            AccountLogin = accountLogin;
            AccountAvatarUrl = accountAvatarUrl;
            AccountType = accountType;
            AllRepositories = allRepositories;
            return true;
        }
    }
}
