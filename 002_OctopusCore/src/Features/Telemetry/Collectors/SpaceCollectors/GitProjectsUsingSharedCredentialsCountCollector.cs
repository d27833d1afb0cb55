/*
 * Counts version-controlled projects whose Git credential type is ReferenceCredential or
 * GitHubAppConnection, with the store scoped to one space or to every space partition. One shared
 * routine pages through version-controlled projects and checks each project's persistence settings
 * in memory, so the whole result set is read rather than counted by the database. A
 * GitHubAppConnection project is counted both here and by the GitHub App collector.
 */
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

/// <summary>
/// Reports how many version-controlled projects use a shared Git credential or a shared GitHub App
/// connection credential.
/// </summary>
public class GitProjectsUsingSharedCredentialsCountCollector(IDocumentStore<Project, string> projectDocumentStore) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "gitprojectsusingsharedcredentials";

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
        var query = scopedDocumentStore.Query().Where(p => p.IsVersionControlled);
        var gitProjectsUsingSharedCredentialsCount = 0;

        await foreach (var project in scopedDocumentStore.GetPagedResults(query, cancellationToken))
        {
            // The settings type is checked again on the loaded document, on top of the query
            // filter. Only projects that pass both checks are inspected further.
            if (project.PersistenceSettings.Type == PersistenceSettingsType.VersionControlled)
            {
                // Settings that are not GitPersistenceSettings make the switch value null, which
                // matches no case. For example, three projects using ReferenceCredential,
                // GitHubAppConnection and some other type give 2.
                switch ((project.PersistenceSettings as GitPersistenceSettings)?.Credentials.Type)
                {
                    case GitRepositoryAccessCredentialType.ReferenceCredential:
                    case GitRepositoryAccessCredentialType.GitHubAppConnection:
                        gitProjectsUsingSharedCredentialsCount++;
                        break;
                }
            }
        }

        return gitProjectsUsingSharedCredentialsCount;
    }
}
