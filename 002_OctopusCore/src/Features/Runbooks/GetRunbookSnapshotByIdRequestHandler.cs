/*
 * Fetches one runbook snapshot by its id from the read-only snapshot document store and converts
 * it to a RunbookSnapshotResource for the response. The handler does nothing else: it applies no
 * filtering, paging or checks of its own.
 */
using Octopus.Core.Features.RunbookSnapshots.Mapping;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace Octopus.Core.Features.Runbooks
{
    public class GetRunbookSnapshotByIdRequestHandler : IHandleRequest<GetRunbookSnapshotByIdRequest, GetRunbookSnapshotByIdResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Projects.RunbookSnapshot, string> runbookSnapshotDocumentStore;

        public GetRunbookSnapshotByIdRequestHandler(IReadOnlyDocumentStore<Model.Projects.RunbookSnapshot, string> runbookSnapshotDocumentStore)
        {
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
        }

        public async Task<GetRunbookSnapshotByIdResponse> Handle(GetRunbookSnapshotByIdRequest request, CancellationToken cancellationToken)
        {
            // The id wrapper's string Value is the key, since the store is keyed by string.
            var runbookSnapshot = await runbookSnapshotDocumentStore.GetAsync(request.Id.Value, cancellationToken);

            return new GetRunbookSnapshotByIdResponse(runbookSnapshot.ToRunbookSnapshotResource());
        }
    }
}
