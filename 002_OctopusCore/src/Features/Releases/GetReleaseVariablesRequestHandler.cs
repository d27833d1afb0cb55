/*
 * Returns the variable sets captured for one release as resources. The handler finds the release
 * by both its id and its project id and throws a DomainException if none matches. It then collects
 * the release's variable snapshots, turns each into a resource and rectifies each resource against
 * its source set before returning them as an array.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Features.Variables;
using Octopus.Core.Features.Variables.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Releases;

public class GetReleaseVariablesRequestHandler(
    IReadOnlyDocumentStore<Model.Projects.Release, ReleaseId> releaseStore,
    ICreateVariableSetResourceFromVariableSet resourceCreator,
    IVariableRectifier variableRectifier,
    IVariableSnapshotCollector variableSnapshotCollector
        ) : IHandleRequest<GetReleaseVariablesRequest, GetReleaseVariablesResponse>
{
    public async Task<GetReleaseVariablesResponse> Handle(GetReleaseVariablesRequest request,
        CancellationToken cancellationToken)
    {
        // Matching on both id and project id means a release id from another project is treated as
        // not found.
        var release = await releaseStore.Query()
            .Where(snapshot => snapshot.Id == request.Id)
            .Where(snapshot => snapshot.ProjectId == request.ProjectId)
            .FirstOrDefaultAsync(cancellationToken);

        if (release == null)
        {
            throw new DomainException($"No release {request.Id} exists in project {request.ProjectId}.");
        }

        var variableSetsInOrder = await variableSnapshotCollector.Collect(release, cancellationToken);
        // Each created resource is zipped with the variable set it came from, so RectifyFromTuples
        // receives both; the final Select keeps only the first item of each resulting tuple.
        var variables = await variableSetsInOrder
            .Select(variableSet => resourceCreator.Create(variableSet))
            .Zip(variableSetsInOrder)
            .ApplyAsync(variableRectifier.RectifyFromTuples, cancellationToken)
            .Select(v => v.Item1)
            .ToListAsync(cancellationToken);

        return new GetReleaseVariablesResponse(variables.ToArray());
    }
}
