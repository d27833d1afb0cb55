/*
 * Counts version-controlled projects that have at least one protected branch name pattern, for one
 * space or for all space partitions. Both public methods scope the project store and share one
 * helper. The helper switches the store to its full table cache, filters projects and counts them
 * asynchronously.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class VersionControlledProjectsWithProtectedBranchesCountCollector(IReadOnlyDocumentStore<Project, string> projectDocumentStore) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "versioncontrolledprojectswithprotectedbranches";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        var count = await GetVersionControlledProjectsWithProtectedBranchesCount(projectDocumentStore.ForSpace(spaceId), cancellationToken);
        return new(TelemetryKey, count);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        var count = await GetVersionControlledProjectsWithProtectedBranchesCount(projectDocumentStore.ForAllSpacePartitions(), cancellationToken);
        return new(TelemetryKey, count);
    }

    private async Task<int> GetVersionControlledProjectsWithProtectedBranchesCount(IReadOnlyDocumentStore<Project, string> scopedDocumentStore, CancellationToken cancellationToken)
    {
        // The full table cache is used because, per the reason string, the JSON column can't be
        // queried through Entity Framework, and both conditions below read persistence settings.
        return await scopedDocumentStore
            .WithFullTableCache("Our custom JSON converter prevents Entity Framework from querying the JSON column (https://docs.example/docs/domain-model/persistence/EntityFramework#we-use-a-custom-converter-and-comparer-for-json-columns)")
            .Query().Where(p => p.PersistenceSettings.Type == PersistenceSettingsType.VersionControlled &&
                                (p.PersistenceSettings as GitPersistenceSettings).ProtectedBranchNamePatterns.Any<BranchNamePattern>())
            .CountAsync(cancellationToken);
    }
}
