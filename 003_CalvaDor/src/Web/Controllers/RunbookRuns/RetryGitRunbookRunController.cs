/*
 * Retries a Git runbook run from POST projects/{projectId}/runbookruns/{runbookRunId}/retry/v1. It
 * sends the bound command to the mediator's Do call and returns the RetryGitRunbookRunResponse as
 * the body without unwrapping. Whatever the retry creates or reuses is decided by the command's
 * handler.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.RunbookRuns
{
    public class RetryGitRunbookRunController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Retry Git runbook run
        /// Retries a Git runbook run
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        [HttpPost("projects/{projectId}/runbookruns/{runbookRunId}/retry/v1")]
        public async Task<RetryGitRunbookRunResponse> RetryGitRunbookRun(RetryGitRunbookRunCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<RetryGitRunbookRunCommand, RetryGitRunbookRunResponse>(command, cancellationToken);
        }
    }
}
