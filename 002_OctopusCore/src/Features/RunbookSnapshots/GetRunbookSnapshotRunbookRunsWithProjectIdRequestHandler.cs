/*
 * Serves the project-scoped form of the snapshot-runs listing. It checks that the requested
 * snapshot belongs to the requested project. It then forwards the id, space and paging values to
 * the space-level GetRunbookSnapshotRunbookRunsRequest through the mediator and returns that
 * reply's run collection unchanged.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using System;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.RunbookSnapshots
{
    internal class GetRunbookSnapshotRunbookRunsWithProjectIdRequestHandler : IHandleRequest<GetRunbookSnapshotRunbookRunsWithProjectIdRequest, GetRunbookSnapshotRunbookRunsWithProjectIdResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Projects.RunbookSnapshot, string> runbookSnapshotStore;
        private readonly IMediator mediator;

        public GetRunbookSnapshotRunbookRunsWithProjectIdRequestHandler(
            IReadOnlyDocumentStore<Model.Projects.RunbookSnapshot, string> runbookSnapshotStore,
            IMediator mediator)
        {
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.mediator = mediator;
        }
        
        public async Task<GetRunbookSnapshotRunbookRunsWithProjectIdResponse> Handle(GetRunbookSnapshotRunbookRunsWithProjectIdRequest request, CancellationToken cancellationToken)
        {
            var runbookSnapshot = await runbookSnapshotStore.GetAsync(request.Id.ToString(), cancellationToken);
            // A snapshot owned by another project raises the same not-found error as a missing
            // one. The error is tagged with both the project id and the snapshot id.
            if (runbookSnapshot.ProjectId != request.ProjectId)
                throw new EntityNotFoundException()
                    .WithEntityType<Project>().WithEntityId(request.ProjectId)
                    .WithEntityType<Model.Projects.RunbookSnapshot>().WithEntityId(request.Id);

            // Only the snapshot id, space id, Skip and Take are carried over. The project id is
            // not needed further on because ownership has already been checked here.
            var fwRequest = new GetRunbookSnapshotRunbookRunsRequest(request.Id, request.SpaceId)
            {
                Skip = request.Skip,
                Take = request.Take
            };
            
            var fwResponse = await mediator.Request(fwRequest, cancellationToken);

            // The collection is passed through exactly as the forwarded handler built it. Its
            // paging links therefore use the space-level runs route, not a project route.
            return new GetRunbookSnapshotRunbookRunsWithProjectIdResponse(fwResponse.RunbookRuns);
        }
    }
}
