/*
 * Returns one page of the snapshots taken from a single runbook, newest first, optionally narrowed
 * by a partial name. When the request names a project, that project is loaded and checked with
 * ThrowNonVersionControlledRouteErrorIfRunbooksInGit before anything else runs. The runbook is
 * then loaded, and its id selects the matching snapshots. The result is wrapped as a paginated
 * collection that links back to this runbook's snapshot route.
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

internal class GetRunbookSnapshotsForRunbookRequestHandler : IHandleRequest<GetRunbookSnapshotsForRunbookRequest, GetRunbookSnapshotsForRunbookResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
    readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;

    public GetRunbookSnapshotsForRunbookRequestHandler(IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
        IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.runbookDocumentStore = runbookDocumentStore;
        this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
    }

    public async Task<GetRunbookSnapshotsForRunbookResponse> Handle(GetRunbookSnapshotsForRunbookRequest request, CancellationToken cancellationToken)
    {
        // With no project id this check is skipped, and the handler goes straight to the runbook
        // lookup.
        if (request.ProjectId != null)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();
        }

        // The same skip and take values drive both the query and the paging links, so the returned
        // page and its links stay consistent.
        var (skip, take) = request.GetPaginationValues();

        // The raw request id is wrapped as a RunbookDatabaseId for the lookup. The loaded
        // runbook's own id is what filters the snapshots below.
        var runbook = await runbookDocumentStore.GetAsync(new RunbookDatabaseId(request.Id.Value), cancellationToken);
        // Snapshots store the runbook id as a string, so it is converted with ToLegacyStringId
        // before comparing. totalCount covers every matching snapshot, not only the returned page.
        var (snapshots, totalCount) = await runbookSnapshotDocumentStore.Query()
            .Where(x => x.RunbookId == runbook.Id.ToLegacyStringId())
            .FilterByPartialName(request.SearchByName)
            .OrderByDescending(x => x.Assembled)
            .ToListWithCountAsync(skip, take, cancellationToken);

        return new GetRunbookSnapshotsForRunbookResponse(
            snapshots.Select(r => r.ToRunbookSnapshotResource())
                .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Runbooks.GetRunbookSnapshots,
                    skip,
                    take,
                    totalCount,
                    new
                    {
                        runbook.Id,
                        request.SearchByName
                    }));
    }
}
