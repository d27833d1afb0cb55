/*
 * Counts version-controlled projects that keep variables in Git and also use Git database
 * variables, for a single space or for all space partitions. The public methods differ only in how
 * they scope the project store. The shared routine pages through version-controlled projects and
 * counts matches one at a time.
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

public class GitProjectsWithDatabaseVariablesCountCollector(IDocumentStore<Project, string> projectDocumentStore) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "gitprojectswithdatabasevariables";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var scopedDocumentStore = projectDocumentStore.ForSpace(spaceId);
        var gitProjectsUsingSharedCredentialsCount = await GetGitProjectsWithDatabaseVariablesCount(scopedDocumentStore, cancellationToken);
            
        return new(TelemetryKey, gitProjectsUsingSharedCredentialsCount);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var scopedDocumentStore = projectDocumentStore.ForAllSpacePartitions();
        var gitProjectsUsingSharedCredentialsCount = await GetGitProjectsWithDatabaseVariablesCount(scopedDocumentStore, cancellationToken);
            
        return new(TelemetryKey, gitProjectsUsingSharedCredentialsCount);
    }

    async Task<int> GetGitProjectsWithDatabaseVariablesCount(IDocumentStore<Project, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        // The query only restricts results to version-controlled projects. The variable flags are
        // evaluated per project after paging, so every version-controlled project in scope is
        // loaded.
        var query = scopedDocumentStore.Query().Where(p => p.IsVersionControlled);
        var gitProjectsUsingSharedCredentialsCount = 0;

        await foreach (var project in scopedDocumentStore.GetPagedResults(query, cancellationToken))
        {
            // Unlike the credential collectors, this test reads PersistenceSettingsMetadata rather
            // than PersistenceSettings. The pattern requires GitPersistenceSettingsMetadata with
            // both VariablesInGit and IsUsingGitDatabaseVariables true. For example, a project
            // with VariablesInGit true and IsUsingGitDatabaseVariables false is not counted.
            if (project.PersistenceSettingsMetadata.Type == PersistenceSettingsType.VersionControlled
                && project.PersistenceSettingsMetadata is GitPersistenceSettingsMetadata { VariablesInGit: true, IsUsingGitDatabaseVariables: true })
            {
                gitProjectsUsingSharedCredentialsCount++;
            }
        }

        return gitProjectsUsingSharedCredentialsCount;
    }
}
