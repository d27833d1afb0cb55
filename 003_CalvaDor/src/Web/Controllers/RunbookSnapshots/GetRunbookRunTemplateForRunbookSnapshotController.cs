/*
 * Answers GET requests for a runbook snapshot's run template by sending the bound request through
 * the mediator and unwrapping only the template from the reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace CalvaDor.Web.Controllers.RunbookSnapshots
{
    public class GetRunbookRunTemplateForRunbookSnapshotController : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Injected mediator, assigned once in the constructor and used by every call to the
        /// action.
        /// </summary>
        readonly IMediator mediator;

        public GetRunbookRunTemplateForRunbookSnapshotController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both routes reach the same action, and when the shorter one matches there is no
        /// projectId route value.
        /// </summary>
        [HttpGet("projects/{projectId}/runbookSnapshots/{id}/runbookRuns/template")]
        [HttpGet("runbookSnapshots/{id}/runbookRuns/template")]
        public async Task<RunbookRunTemplateResource> GetRunbookRunTemplateForRunbookSnapshot(GetRunbookRunTemplateForRunbookSnapshotRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetRunbookRunTemplateForRunbookSnapshotRequest, GetRunbookRunTemplateForRunbookSnapshotResponse>(request, cancellationToken);
            return response.RunbookRunTemplate;
        }
    }
}
