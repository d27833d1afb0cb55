/*
 * Counts version-controlled projects that keep runbooks in Git and also use Git database runbooks,
 * for one space or across all space partitions. Both entry points scope the store and call the
 * same routine. That routine pages through version-controlled projects and tests each project's
 * persistence settings metadata in memory.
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

public class GitProjectsWithDatabaseRunbooksCountCollector(IDocumentStore<Project, string> projectDocumentStore) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "gitprojectswithdatabaserunbooks";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var scopedDocumentStore = projectDocumentStore.ForSpace(spaceId);
        var gitProjectsUsingSharedCredentialsCount = await GetGitProjectsWithDatabaseRunbooksCount(scopedDocumentStore, cancellationToken);
            
        return new(TelemetryKey, gitProjectsUsingSharedCredentialsCount);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var scopedDocumentStore = projectDocumentStore.ForAllSpacePartitions();
        var gitProjectsUsingSharedCredentialsCount = await GetGitProjectsWithDatabaseRunbooksCount(scopedDocumentStore, cancellationToken);
            
        return new(TelemetryKey, gitProjectsUsingSharedCredentialsCount);
    }

    async Task<int> GetGitProjectsWithDatabaseRunbooksCount(IDocumentStore<Project, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        var query = scopedDocumentStore.Query().Where(p => p.IsVersionControlled);
        var gitProjectsUsingSharedCredentialsCount = 0;

        await foreach (var project in scopedDocumentStore.GetPagedResults(query, cancellationToken))
        {
            // Both flags must be true. The property pattern fails when the metadata is not
            // GitPersistenceSettingsMetadata, so such projects are not counted. A project with
            // RunbooksInGit true but IsUsingGitDatabaseRunbooks false falls to the Git runbooks
            // collector instead, so each project with runbooks in Git is counted by exactly one of
            // the two.
            if (project.PersistenceSettingsMetadata.Type == PersistenceSettingsType.VersionControlled
                && project.PersistenceSettingsMetadata is GitPersistenceSettingsMetadata { RunbooksInGit: true, IsUsingGitDatabaseRunbooks: true })
            {
                gitProjectsUsingSharedCredentialsCount++;
            }
        }

        return gitProjectsUsingSharedCredentialsCount;
    }
}
