/*
 * Lists the runbooks of one project, from the database or from a git reference. Each action binds
 * a request, sends it through the mediator, and returns the Runbooks resource collection from the
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GetRunbooksForProjectController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetRunbooksForProjectController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// RunbookTags and ExcludedRunbookTags are the request properties named on the binder
        /// attribute, and the git action names the same two.
        /// </summary>
        [HttpGet("projects/{projectId}/runbooks")]
        public async Task<ResourceCollection<RunbookResource>> GetRunbooksForProjectInDatabase([StringDelimitedByCommaSupportEnabled("RunbookTags", "ExcludedRunbookTags")] GetRunbooksForProjectInDatabaseRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbooksForProjectInDatabaseRequest, GetRunbooksForProjectInDatabaseResponse>(request, cancellationToken)).Runbooks;

        /// <summary>
        /// The four-segment path projects/p1/main/runbooks matches only this template, because the
        /// database route needs the literal runbooks as its third segment.
        /// </summary>
        [HttpGet("projects/{projectId}/{gitRef}/runbooks")]
        public async Task<ResourceCollection<RunbookResource>> GetRunbooksForProjectInGit([StringDelimitedByCommaSupportEnabled("RunbookTags", "ExcludedRunbookTags")] GetRunbooksForProjectInGitRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbooksForProjectInGitRequest, GetRunbooksForProjectInGitResponse>(request, cancellationToken)).Runbooks;
    }
}
