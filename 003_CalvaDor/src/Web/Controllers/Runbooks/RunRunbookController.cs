/*
 * Runs a runbook from either a project-scoped or an unscoped POST route, both bound to the same V1
 * command. It answers with the runs the mediator reports.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class RunRunbookController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Run a runbook
        /// Runs the specified runbook
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        [HttpPost("projects/{projectId}/runbooks/{runbookId}/run")]
        [HttpPost("runbooks/{runbookId}/run")]
        public async Task<ObjectResult> RunRunbook(RunRunbookCommandV1 command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<RunRunbookCommandV1, RunRunbookResponseV1>(command, cancellationToken);

            // StatusCode sets 201 Created explicitly and sends RunbookRuns as the body, and no
            // Location header is added.
            return StatusCode(StatusCodes.Status201Created, response.RunbookRuns);
        }
    }
}
