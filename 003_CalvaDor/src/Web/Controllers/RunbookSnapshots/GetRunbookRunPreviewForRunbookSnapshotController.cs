/*
 * Builds a preview of running a runbook snapshot in a given environment. It sends the bound
 * request through the mediator and returns only the preview resource from the reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class GetRunbookRunPreviewForRunbookSnapshotController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetRunbookRunPreviewForRunbookSnapshotController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Four routes cover every pairing of an optional project segment and an optional tenant
        /// segment. For example, GET
        /// runbookSnapshots/{id}/runbookRuns/preview/{environmentId}/{tenant} matches the third
        /// form, and dropping the last segment matches the first.
        /// </summary>
        [HttpGet("runbookSnapshots/{id}/runbookRuns/preview/{environmentId}")]
        [HttpGet("projects/{projectId}/runbookSnapshots/{id}/runbookRuns/preview/{environmentId}")]
        [HttpGet("runbookSnapshots/{id}/runbookRuns/preview/{environmentId}/{tenant}")]
        [HttpGet("projects/{projectId}/runbookSnapshots/{id}/runbookRuns/preview/{environmentId}/{tenant}")]
        public async Task<RunbookRunPreviewResource> GetRunbookRunPreviewForRunbookSnapshot(GetRunbookRunPreviewForRunbookSnapshotRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookRunPreviewForRunbookSnapshotRequest, GetRunbookRunPreviewForRunbookSnapshotResponse>(request, cancellationToken);
            // Only RunbookRunPreview is serialized; any other members of the handler's response
            // are dropped here.
            return response.RunbookRunPreview;
        }
    }
}
