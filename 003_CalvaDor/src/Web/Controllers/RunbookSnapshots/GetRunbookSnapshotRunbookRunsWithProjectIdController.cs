/*
 * Lists runbook runs for a snapshot in the same way as the unscoped controller, but it is reached
 * under a project path and uses its own request and response types. As a result, a projectId route
 * value is present whenever this action runs.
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
    public class GetRunbookSnapshotRunbookRunsWithProjectIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetRunbookSnapshotRunbookRunsWithProjectIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projects/{projectId}/runbookSnapshots/{id}/runbookRuns")]
        public async Task<ResourceCollection<RunbookRunResource>> GetRunbookSnapshotRunbookRunsWithProjectId(GetRunbookSnapshotRunbookRunsWithProjectIdRequest request, CancellationToken cancellationToken)
        {
            // Only RunbookRuns is returned to the caller, and the rest of the response object is
            // not serialized.
            var response = await mediator.Request<GetRunbookSnapshotRunbookRunsWithProjectIdRequest, GetRunbookSnapshotRunbookRunsWithProjectIdResponse>(request, cancellationToken);
            return response.RunbookRuns;
        }
    }
}
