/*
 * Counts version-controlled projects that keep runbooks in Git without using Git database
 * runbooks, scoped to one space or to all space partitions. It has the same structure as the
 * database runbooks collector but uses the opposite IsUsingGitDatabaseRunbooks condition.
 * Together, the two counts cover every version-controlled project whose metadata has RunbooksInGit
 * set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class GitProjectsWithGitRunbooksCountCollector(IDocumentStore<Project, string> projectDocumentStore) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "gitprojectswithgitrunbooks";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var scopedDocumentStore = projectDocumentStore.ForSpace(spaceId);
        var gitProjectsUsingSharedCredentialsCount = await GetGitProjectsWithGitRunbooksCount(scopedDocumentStore, cancellationToken);
            
        return new(TelemetryKey, gitProjectsUsingSharedCredentialsCount);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var scopedDocumentStore = projectDocumentStore.ForAllSpacePartitions();
        var gitProjectsUsingSharedCredentialsCount = await GetGitProjectsWithGitRunbooksCount(scopedDocumentStore, cancellationToken);
            
        return new(TelemetryKey, gitProjectsUsingSharedCredentialsCount);
    }

    async Task<int> GetGitProjectsWithGitRunbooksCount(IDocumentStore<Project, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        var query = scopedDocumentStore.Query().Where(p => p.IsVersionControlled);
        var gitProjectsUsingSharedCredentialsCount = 0;

        await foreach (var project in scopedDocumentStore.GetPagedResults(query, cancellationToken))
        {
            // The && chain short-circuits, so the explicit cast to GitPersistenceSettingsMetadata
            // runs only after the pattern has confirmed that type and RunbooksInGit. Metadata of
            // another type, or with RunbooksInGit false, is skipped before the cast. For example,
            // RunbooksInGit true with IsUsingGitDatabaseRunbooks false is counted here.
            if (project.PersistenceSettingsMetadata.Type == PersistenceSettingsType.VersionControlled
                && project.PersistenceSettingsMetadata is GitPersistenceSettingsMetadata{RunbooksInGit: true} && !((GitPersistenceSettingsMetadata)project.PersistenceSettingsMetadata).IsUsingGitDatabaseRunbooks)
            {
                gitProjectsUsingSharedCredentialsCount++;
            }
        }

        return gitProjectsUsingSharedCredentialsCount;
    }
}
