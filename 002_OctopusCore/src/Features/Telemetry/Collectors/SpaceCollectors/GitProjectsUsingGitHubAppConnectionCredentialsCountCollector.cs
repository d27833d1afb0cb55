/*
 * Counts version-controlled projects whose Git credentials are of the GitHubApp or
 * GitHubAppConnection type, and reports the number under a single telemetry key. The two public
 * entry points differ only in how they scope the project store: to one space or across all space
 * partitions. Both then call the same routine, which pages through matching projects and counts
 * them in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class GitProjectsUsingGitHubAppConnectionCredentialsCountCollector(IDocumentStore<Project, string> projectDocumentStore) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "gitprojectsusinggithubappconnections";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var scopedDocumentStore = projectDocumentStore.ForSpace(spaceId);
        var gitProjectsUsingSharedCredentialsCount = await GetGitProjectsUsingSharedCredentialsCount(scopedDocumentStore, cancellationToken);

        return new(TelemetryKey, gitProjectsUsingSharedCredentialsCount);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var scopedDocumentStore = projectDocumentStore.ForAllSpacePartitions();
        var gitProjectsUsingSharedCredentialsCount = await GetGitProjectsUsingSharedCredentialsCount(scopedDocumentStore, cancellationToken);

        return new(TelemetryKey, gitProjectsUsingSharedCredentialsCount);
    }

    async Task<int> GetGitProjectsUsingSharedCredentialsCount(IDocumentStore<Project, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        // The store-side filter keeps only version-controlled projects. The credential type is not
        // part of the query, so it is checked for each project while paging.
        var query = scopedDocumentStore.Query().Where(p => p.IsVersionControlled);
        var gitProjectsUsingSharedCredentialsCount = 0;

        await foreach (var project in scopedDocumentStore.GetPagedResults(query, cancellationToken))
        {
            if (project.PersistenceSettings.Type == PersistenceSettingsType.VersionControlled)
            {
                // For settings that are not GitPersistenceSettings, the as-cast yields null, and a
                // null switch value matches no case, so those projects are skipped. For example,
                // one GitHubApp project and one GitHubAppConnection project give a count of 2.
                switch ((project.PersistenceSettings as GitPersistenceSettings)?.Credentials.Type)
                {
                    case GitRepositoryAccessCredentialType.GitHubApp:
                    case GitRepositoryAccessCredentialType.GitHubAppConnection:
                        gitProjectsUsingSharedCredentialsCount++;
                        break;
                }
            }
        }

        return gitProjectsUsingSharedCredentialsCount;
    }
}
