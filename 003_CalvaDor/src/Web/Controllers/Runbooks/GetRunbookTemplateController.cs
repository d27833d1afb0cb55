/*
 * Fetches the run template for a runbook, reading it from the database or from a git reference.
 * Each action sends its own request type through the mediator and returns only the
 * RunbookRunTemplate property of the response.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GetRunbookTemplateController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetRunbookTemplateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both templates reach this action, and the runbooks/{id}/runbookRunTemplate form supplies
        /// no projectId route value.
        /// </summary>
        [HttpGet("projects/{projectId}/runbooks/{id}/runbookRunTemplate"), HttpGet("runbooks/{id}/runbookRunTemplate")]
        public async Task<RunbookRunTemplateResource> GetRunbookTemplateInDatabase(GetRunbookTemplateInDatabaseRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbookTemplateInDatabaseRequest, GetRunbookTemplateInDatabaseResponse>(request, cancellationToken)).RunbookRunTemplate;

        /// <summary>
        /// The extra {gitRef} segment keeps this route from matching the database paths above.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitRef}/runbooks/{id}/runbookRunTemplate")]
        public async Task<RunbookRunTemplateResource> GetRunbookTemplateInGit(GetRunbookTemplateInGitRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbookTemplateInGitRequest, GetRunbookTemplateInGitResponse>(request, cancellationToken)).RunbookRunTemplate;
    }
}
