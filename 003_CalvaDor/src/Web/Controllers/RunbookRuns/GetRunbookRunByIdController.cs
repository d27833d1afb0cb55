using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.Web.Controllers.RunbookRuns
{
    /// <summary>
    /// Both routes bind into the same request, so the project id is optional and is only used if
    /// the request type carries it.
    /// </summary>
    public class GetRunbookRunByIdController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Get a runbook run
        /// Returns the runbook run with the specified ID, if it exists
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        [HttpGet("runbookRuns/{id}")]
        [HttpGet("projects/{projectId}/runbookRuns/{id}")]
        public async Task<RunbookRunResource> GetRunbookRunById(GetRunbookRunByIdRequest request, CancellationToken cancellationToken)
        {
            // This is a query, so it goes through Request rather than Do.
            var response = await mediator.Request<GetRunbookRunByIdRequest, GetRunbookRunByIdResponse>(request, cancellationToken);
            // Returns the run resource unwrapped from the mediator response.
            return response.RunbookRun;
        }
    }
}
