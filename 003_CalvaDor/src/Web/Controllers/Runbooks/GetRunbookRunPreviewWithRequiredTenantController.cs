/*
 * Builds a preview of a runbook run for one environment and one tenant, with a database-backed
 * action and a git-reference action. Each forwards its bound request to the mediator and returns
 * only the RunbookRunPreview from the response. The environment and tenant are route segments, so
 * both must appear in the URL.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GetRunbookRunPreviewWithRequiredTenantController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetRunbookRunPreviewWithRequiredTenantController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The {tenant} segment separates this from the tenant-less preview route. For example,
        /// runbooks/r1/runbookRuns/preview/e1 matches that route, while
        /// runbooks/r1/runbookRuns/preview/e1/t1 matches this one.
        /// </summary>
        [HttpGet("projects/{projectId}/runbooks/{id}/runbookRuns/preview/{environment}/{tenant}"), HttpGet("runbooks/{id}/runbookRuns/preview/{environment}/{tenant}")]
        public async Task<RunbookRunPreviewResource> GetRunbookRunPreviewWithRequiredTenantInDatabase(GetRunbookRunPreviewWithRequiredTenantInDatabaseRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbookRunPreviewWithRequiredTenantInDatabaseRequest, GetRunbookRunPreviewWithRequiredTenantInDatabaseResponse>(request, cancellationToken)).RunbookRunPreview;
        

        /// <summary>
        /// This is the git counterpart, with {gitRef} placed between the project id and runbooks,
        /// and the database route has no equivalent without a project.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitRef}/runbooks/{id}/runbookRuns/preview/{environment}/{tenant}")]
        public async Task<RunbookRunPreviewResource> GetRunbookRunPreviewWithRequiredTenantInGit(GetRunbookRunPreviewWithRequiredTenantInGitRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbookRunPreviewWithRequiredTenantInGitRequest, GetRunbookRunPreviewWithRequiredTenantInGitResponse>(request, cancellationToken)).RunbookRunPreview;
    }
}
