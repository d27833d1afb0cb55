/*
 * Lists every runbook snapshot in the store, without any project or runbook filter. Results come
 * one page at a time, ordered newest assembled first. The page is wrapped in a paginated
 * collection whose links point to the snapshot index route.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Features.RunbookSnapshots.Mapping;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.RunbookSnapshots;

internal class GetRunbookSnapshotsRequestHandler : IHandleRequest<GetRunbookSnapshotsRequest, GetRunbookSnapshotsResponse>
{
    readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;

    public GetRunbookSnapshotsRequestHandler(IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore)
    {
        this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
    }

    public async Task<GetRunbookSnapshotsResponse> Handle(GetRunbookSnapshotsRequest request, CancellationToken cancellationToken)
    {
        // skip and take come from the request's paging fields and are reused for the collection
        // links.
        var (skip, take) = request.GetPaginationValues();

        var (snapshots, totalCount) = await runbookSnapshotDocumentStore
            .Query()
            .OrderByDescending(snapshot => snapshot.Assembled)
            .ToListWithCountAsync(skip, take, cancellationToken);

        return new GetRunbookSnapshotsResponse(
            snapshots.Select(r => r.ToRunbookSnapshotResource())
                .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).RunbookSnapshots.Index,
                    skip,
                    take,
                    totalCount,
                    request));
    }
}
