/*
 * Starts a run of a Git-stored runbook at a given gitRef via POST
 * projects/{projectId}/{gitRef}/runbooks/{runbookId}/run/v1. The bound command goes through the
 * mediator's Do call, and the RunGitRunbookResponse is returned whole rather than unwrapped.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace CalvaDor.Web.Controllers.RunbookRuns
{
    public class RunGitRunbookController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Run git runbook
        /// Runs the specified Git runbook
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        [HttpPost("projects/{projectId}/{gitRef}/runbooks/{runbookId}/run/v1")]
        public async Task<RunGitRunbookResponse> RunGitRunbook(RunGitRunbookCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<RunGitRunbookCommand, RunGitRunbookResponse>(command, cancellationToken);
        }
    }
}
