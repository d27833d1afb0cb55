/*
 * Creates a run of a Git-stored runbook from a POST to runbook-runs/git/create/v1. It passes the
 * command to the mediator and returns the V1 response unchanged rather than unwrapping a resource.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.RunbookRuns
{
    /// <summary>
    /// ApiController turns on ASP.NET Core's automatic 400 reply for invalid model state, and
    /// IgnoreApi keeps this action out of the generated API description.
    /// </summary>
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class CreateGitRunbookRunController : SpaceScopedApiController
    {
        private readonly IMediator mediator;

        public CreateGitRunbookRunController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Create a Git runbook run
        /// Creates a run for a Git runbook
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        [HttpPost("runbook-runs/git/create/v1")]
        public async Task<CreateGitRunbookRunResponseV1> CreateGitRunbookRun(CreateGitRunbookRunCommandV1 command, CancellationToken cancellationToken)
        {
            return await mediator.Do<CreateGitRunbookRunCommandV1, CreateGitRunbookRunResponseV1>(command, cancellationToken);
        }
    }
}
