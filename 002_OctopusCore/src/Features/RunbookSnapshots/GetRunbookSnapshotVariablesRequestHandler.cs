/*
 * Looks up one runbook snapshot by its id, but only within the requested project, and returns the
 * variable sets captured with it as resources. The snapshot goes to the snapshot collector, which
 * gathers its variable sets. Each set is then turned into a resource and paired with its source
 * set so the rectifier can work on both. Only the resources are kept for the response. A snapshot
 * that is missing, or that belongs to another project, raises a DomainException.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.RunbookSnapshots.Mapping;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Features.Variables;
using Octopus.Core.Features.Variables.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.RunbookSnapshots;

public class GetRunbookSnapshotVariablesRequestHandler : IHandleRequest<GetRunbookSnapshotVariablesRequest, GetRunbookSnapshotVariablesResponse>
{
    readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
    readonly ICreateVariableSetResourceFromVariableSet resourceCreator;
    readonly IVariableRectifier variableRectifier;
    readonly IVariableSnapshotCollector variableSnapshotCollector;

    public GetRunbookSnapshotVariablesRequestHandler(IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
        ICreateVariableSetResourceFromVariableSet resourceCreator,
        IVariableRectifier variableRectifier,
        IVariableSnapshotCollector variableSnapshotCollector)
    {
        this.runbookSnapshotStore = runbookSnapshotStore;
        this.resourceCreator = resourceCreator;
        this.variableRectifier = variableRectifier;
        this.variableSnapshotCollector = variableSnapshotCollector;
    }

    public async Task<GetRunbookSnapshotVariablesResponse> Handle(GetRunbookSnapshotVariablesRequest request, CancellationToken cancellationToken)
    {
        // Filtering on both the id and the project means an id that exists in a different project
        // gives the same "no snapshot" error as an id that does not exist at all.
        var snapshot = await runbookSnapshotStore.Query().Where(snapshot => snapshot.Id == request.Id.Value).Where(snapshot => snapshot.ProjectId == request.ProjectId)
            .FirstOrDefaultAsync(cancellationToken);

        if (snapshot is null) throw new DomainException($"No runbook snapshot {request.Id} exists in project {request.ProjectId}.");

        var variableSets = await variableSnapshotCollector.Collect(snapshot, cancellationToken);
        // Zip pairs each created resource with the variable set it came from, by position. The
        // rectifier then receives resource and set together, and Select keeps only the first
        // element of each result, which is the resource.
        var variableResources = await variableSets.Select(resourceCreator.Create)
            .Zip(variableSets)
            .ApplyAsync(variableRectifier.RectifyFromTuples, cancellationToken)
            .Select(v => v.First)
            .ToListAsync(cancellationToken);

        return new GetRunbookSnapshotVariablesResponse(variableResources.ToArray());
    }
}
