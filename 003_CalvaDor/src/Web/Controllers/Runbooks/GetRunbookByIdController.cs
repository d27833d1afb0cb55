/*
 * Fetches a single runbook either from the database or from a project's git reference. Each source
 * has its own request and response types sent through the mediator, and each action returns only
 * the Runbook from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GetRunbookByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetRunbookByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both templates map to this one action. The space-less form runbooks/{id} supplies no
        /// projectId route value.
        /// </summary>
        [HttpGet("projects/{projectId}/runbooks/{id}"), HttpGet("runbooks/{id}")]
        public async Task<RunbookResource> GetRunbookByIdInDatabase(GetRunbookByIdInDatabaseRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetRunbookByIdInDatabaseRequest, GetRunbookByIdInDatabaseResponse>(request, cancellationToken)).Runbook;
        }

        /// <summary>
        /// The extra {gitRef} segment gives this template five segments against four, so
        /// projects/p1/runbooks/r1 never reaches this action.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitRef}/runbooks/{id}")]
        public async Task<RunbookResource> GetRunbookByIdInGit(GetRunbookByIdInGitRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetRunbookByIdInGitRequest, GetRunbookByIdInGitResponse>(request, cancellationToken)).Runbook;
        }
    }
}
