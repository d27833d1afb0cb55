/*
 * Gathers the frozen variable sets that a snapshot refers to. The project variable set snapshot is
 * loaded first, and for a runbook snapshot that lists library variable set snapshots, those are
 * fetched in one batch and appended after it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Serilog;

namespace Octopus.Core.Features.Variables;

public class VariableSnapshotCollector : IVariableSnapshotCollector
{
    readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetStore;
    public VariableSnapshotCollector(
        IDocumentStore<VariableSet, VariableSetIdentifier> variableSetStore)
    {
        this.variableSetStore = variableSetStore;
    }

    public async Task<List<VariableSet>> Collect(ISnapshot snapshot, CancellationToken cancellationToken)
    {
        var result = new List<VariableSet>();

        var projectVariableSetId = new VariableSetDatabaseId(snapshot.ProjectVariableSetSnapshotId);
        var variableSet = await variableSetStore.GetAsync(projectVariableSetId, cancellationToken);

        result.Add(variableSet);

        // collect library variable sets
        if (snapshot is RunbookSnapshot { LibraryVariableSetSnapshots.Count: > 0 } runbookSnapshot)
        {
            // Non-runbook snapshots, and runbook snapshots with an empty list, return just the
            // project set; library ids are wrapped as database ids in the same way as the project
            // id.
            var libraryVariableSetIds = runbookSnapshot.LibraryVariableSetSnapshots.Select(l => new VariableSetDatabaseId(l.VariableSetSnapshotId)).ToList();
            var libraryVariableSets = await variableSetStore.GetManyAsync<VariableSet, VariableSetIdentifier>(libraryVariableSetIds, cancellationToken);

            result.AddRange(libraryVariableSets);
        }

        return result;
    }
}
