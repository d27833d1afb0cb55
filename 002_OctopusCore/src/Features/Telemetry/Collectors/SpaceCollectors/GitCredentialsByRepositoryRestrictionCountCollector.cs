/*
 * Counts the Git credentials stored in a space, or across all space partitions, and splits them by
 * whether repository restrictions are enabled. Both entry points scope the same store and pass it
 * to one shared counting method, which returns three entries: the total, the enabled count and the
 * disabled count. Unlike the step-reference collector, each credential counts once here, whether
 * or not any step uses it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class GitCredentialsByRepositoryRestrictionCountCollector : ISpaceTelemetryCollectionCollector
{
    const string AllCountTelemetryKey = "gitcredentials";
    const string RestrictionEnabledTelemetryKey = "gitcredentialsbyrestriction.enabled";
    const string RestrictionDisabledTelemetryKey = "gitcredentialsbyrestriction.disabled";
    
    readonly IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialsDocumentStore;

    public GitCredentialsByRepositoryRestrictionCountCollector(IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialsDocumentStore)
    {
        this.gitCredentialsDocumentStore = gitCredentialsDocumentStore;
    }

    /// <summary>
    /// The total count key doubles as the collector's key.
    /// </summary>
    public string TelemetryKey => AllCountTelemetryKey;
    
    public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        return await GetGitCredentialByRestrictionCount(
            gitCredentialsDocumentStore.ForSpace(spaceId),
            cancellationToken);
    }

    public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        return await GetGitCredentialByRestrictionCount(
            gitCredentialsDocumentStore.ForAllSpacePartitions(),
            cancellationToken);
    }

    static async Task<Dictionary<string, object>> GetGitCredentialByRestrictionCount(
        IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialsStore,
        CancellationToken cancellationToken)
    {
        // Loads every credential in scope without filtering, then counts in memory; enabled plus
        // disabled always equals the total, and an empty store yields three zeros.
        var gitCredentials = await gitCredentialsStore.Query().ToListAsync(cancellationToken);

        return new()
        {
            {
                AllCountTelemetryKey, gitCredentials.Count
            },
            {
                RestrictionEnabledTelemetryKey, gitCredentials.Count(c => c.RepositoryRestrictions.Enabled)
            },
            {
                RestrictionDisabledTelemetryKey, gitCredentials.Count(c => !c.RepositoryRestrictions.Enabled)
            }
        };
    }
}
