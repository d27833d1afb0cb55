/*
 * Maps GitHub data into this program's response shapes and computes page counts for paged results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octokit;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;

namespace Octopus.Core.Features.GitHub;

public static class GitHubAppExtensionMethods
{
    public static GitHubAppInstallation ToResponseInstallation(this Installation installation)
    {
        var installationId = installation.Id.ToString();
        var accountId = installation.Account.Id.ToString();
        // Any repository selection other than All yields false.
        var allRepositories = installation.RepositorySelection.Value == InstallationRepositorySelection.All;
        return new GitHubAppInstallation(installationId, accountId, installation.Account.Login, installation.Account.AvatarUrl, installation.TargetType!.Value
                                                                                                                                           .ToAccountTypeString(), allRepositories);
    }

    public static GitHubAppConnectionResource ToGitHubAppConnectionResource(this GitHubAppConnection connection, IReadOnlyDictionary<GitHubAppInstallationId, GitHubAccountCacheEntry> cacheEntries)
    {
        // A connection whose installation has no cache entry still maps, with a null installation.
        if (!cacheEntries.TryGetValue(connection.InstallationId, out var entry))
        {
            return new GitHubAppConnectionResource(connection.Id, null);
        }

        var installation = new GitHubAppInstallationResource(connection.InstallationId, entry.AccountId, entry.AccountLogin, entry.AccountAvatarUrl, entry.AccountType, entry.AllRepositories);
        return new GitHubAppConnectionResource(connection.Id, installation);
    }

    /// <summary>
    /// Gives the number of pages needed to show totalResults items take at a time, never below one.
    /// With take 20, 45 results give ceiling(2.25) = 3 and zero results give 1. A take of 0 counts
    /// as a single page.
    /// </summary>
    public static int GetPageCount(this int take, int totalResults)
    {
        return take == 0 ? 1 : (int)Math.Max(1, Math.Ceiling((double)totalResults / take));
    }
}
