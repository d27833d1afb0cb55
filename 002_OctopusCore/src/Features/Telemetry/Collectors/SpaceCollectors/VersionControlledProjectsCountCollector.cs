/*
 * Counts projects whose persistence settings are version controlled, either in one space or across
 * all space partitions. Both public methods share one private helper that loads the scoped
 * projects and counts them in memory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class VersionControlledProjectsCountCollector(IReadOnlyDocumentStore<Project, string> projectDocumentStore) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "versioncontrolledprojects";

    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // The methods are async only to fit the interface; the work after this already-completed
        // await runs synchronously.
        await Task.CompletedTask;
        var count = GetVersionControlledProjectsCount(projectDocumentStore.ForSpace(spaceId));
        return new(TelemetryKey, count);
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        var count = GetVersionControlledProjectsCount(projectDocumentStore.ForAllSpacePartitions());
        return new(TelemetryKey, count);
    }

    private int GetVersionControlledProjectsCount(IReadOnlyDocumentStore<Project, string> scopedDocumentStore)
    {
        // Every project in scope is materialized with ToList, and the persistence type is checked
        // in memory, so the work grows with the number of projects.
        var projects = scopedDocumentStore.Query().ToList();
        return projects.Count(project => project.PersistenceSettings.Type == PersistenceSettingsType.VersionControlled);
    }
}
