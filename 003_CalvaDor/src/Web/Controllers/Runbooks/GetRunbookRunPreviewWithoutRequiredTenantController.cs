/*
 * Builds a preview of a runbook run for one environment with no tenant segment, reading the
 * runbook from the database or from a git reference. Each action forwards its bound request to the
 * mediator and returns only the RunbookRunPreview from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GetRunbookRunPreviewWithoutRequiredTenantController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetRunbookRunPreviewWithoutRequiredTenantController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The path ends at {environment}. A URL with one more segment after it, such as
        /// runbooks/r1/runbookRuns/preview/e1/t1, matches the tenant-required route instead.
        /// </summary>
        [HttpGet("projects/{projectId}/runbooks/{id}/runbookRuns/preview/{environment}"), HttpGet("runbooks/{id}/runbookRuns/preview/{environment}")]
        public async Task<RunbookRunPreviewResource> GetRunbookRunPreviewWithoutRequiredTenantInDatabase(GetRunbookRunPreviewWithoutRequiredTenantInDatabaseRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbookRunPreviewWithoutRequiredTenantInDatabaseRequest, GetRunbookRunPreviewWithoutRequiredTenantInDatabaseResponse>(request, cancellationToken)).RunbookRunPreview;
        

        /// <summary>
        /// This needs a projectId because the git reference sits in the segment after it. Unlike
        /// the database action, it offers no runbooks/{id} shortcut.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitRef}/runbooks/{id}/runbookRuns/preview/{environment}")]
        public async Task<RunbookRunPreviewResource> GetRunbookRunPreviewWithoutRequiredTenantInGit(GetRunbookRunPreviewWithoutRequiredTenantInGitRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbookRunPreviewWithoutRequiredTenantInGitRequest, GetRunbookRunPreviewWithoutRequiredTenantInGitResponse>(request, cancellationToken)).RunbookRunPreview;
    }
}
