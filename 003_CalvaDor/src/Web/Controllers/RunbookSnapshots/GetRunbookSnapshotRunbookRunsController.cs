/*
 * Lists the runbook runs for one snapshot: the mediator handles the bound request, and the action
 * returns the ResourceCollection taken from the reply rather than the whole response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class GetRunbookSnapshotRunbookRunsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetRunbookSnapshotRunbookRunsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This route has no project segment, and the project-scoped route with the same result
        /// shape is served by GetRunbookSnapshotRunbookRunsWithProjectIdController.
        /// </summary>
        [HttpGet("runbookSnapshots/{id}/runbookRuns")]
        public async Task<ResourceCollection<RunbookRunResource>> GetRunbookSnapshotRunbookRuns(GetRunbookSnapshotRunbookRunsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookSnapshotRunbookRunsRequest, GetRunbookSnapshotRunbookRunsResponse>(request, cancellationToken);
            return response.RunbookRuns;
        }
    }
}
