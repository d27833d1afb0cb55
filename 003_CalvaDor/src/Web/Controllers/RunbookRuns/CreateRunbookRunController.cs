using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.RunbookRuns
{
    /// <summary>
    /// Two generations of the create endpoint live here: the older ones return 201 with a location,
    /// and the versioned one returns the response body.
    /// </summary>
    public class CreateRunbookRunController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Create a runbook run
        /// Creates a run of a runbook
        /// </summary>
        /// <param name="command"></param>
        /// <param name="cancellationToken"></param>
        [HttpPost("runbookRuns")]
        [HttpPost("projects/{projectId}/runbookRuns")]
        public async Task<CreatedResult<MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunResource>> CreateRunbookRun(CreateRunbookRunCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateRunbookRunCommand, CreateRunbookRunResponse>(command, cancellationToken);
            // The Location header comes from the resource's Self link, so the handler must return
            // a resource that carries one, and the null-forgiving operator assumes Resource is
            // never null.
            return this.Created(Url.Content(response.Resource!.Links["Self"].ToString()), response.Resource);
        }
        /// <summary>
        /// Create a runbook run
        /// Creates a run of a runbook
        /// </summary>
        [HttpPost("runbook-runs/create/v1")]
        public async Task<CreateRunbookRunResponseV1> CreateRunbookRun(CreateRunbookRunCommandV1 command, CancellationToken cancellationToken)
        {
            // The versioned route returns the mediator response directly with a default status
            // instead of 201.
            return await mediator.Do<CreateRunbookRunCommandV1, CreateRunbookRunResponseV1>(command, cancellationToken);
        }
    }
}
