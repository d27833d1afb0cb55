/*
 * Returns one page of the runbook runs recorded against a single runbook snapshot, newest first.
 * The request supplies the snapshot id and the paging values. The snapshot is read, then its runs
 * are queried, sorted and sliced. Each run is mapped to a resource and wrapped in a paginated
 * collection linked to the space-level snapshot-runs route.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Runbooks.Mapping;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.RunbookSnapshots
{
    internal class GetRunbookSnapshotRunbookRunsRequestHandler : IHandleRequest<GetRunbookSnapshotRunbookRunsRequest, GetRunbookSnapshotRunbookRunsResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Projects.RunbookSnapshot, string> runbookSnapshotStore;
        private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore;

        public GetRunbookSnapshotRunbookRunsRequestHandler(
            IReadOnlyDocumentStore<Model.Projects.RunbookSnapshot, string> runbookSnapshotStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore)
        {
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.runbookRunStore = runbookRunStore;
        }
        
        public async Task<GetRunbookSnapshotRunbookRunsResponse> Handle(GetRunbookSnapshotRunbookRunsRequest request, CancellationToken cancellationToken)
        {
            var (skip, take) = request.GetPaginationValues();

            // Runs are filtered by the Id of the stored snapshot, not by the raw request value.
            // The request id is converted to a string because this store is keyed by string.
            var snapshot = await runbookSnapshotStore.GetAsync(request.Id.ToString(), cancellationToken);
            // The sort comes before skip and take, so the first page holds the newest runs; with
            // skip 30 and take 30 the page holds the 31st to 60th newest. The count returned
            // beside the page is passed into the collection.
            var (runs, count) = await runbookRunStore.Query()
                .Where(r => r.RunbookSnapshotId == snapshot.Id)
                .OrderByDescending(r => r.Created)
                .ToListWithCountAsync(skip, take, cancellationToken);
            
            return new GetRunbookSnapshotRunbookRunsResponse(
                runs.Select(r => r.ToRunbookRunResource())
                    .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId)
                            .RunbookSnapshots.GetRunbookRuns,
                        skip, take, count, request));
        }
    }
}
