/*
 * Serves two read endpoints that list one project's runbooks. Each hands its bound request object
 * and the cancellation token to the injected mediator and returns what the matching handler
 * produces. The first endpoint unwraps the response and returns only its Runbooks array, while the
 * v2 endpoint returns the whole response object.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Caching.DataVersion;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Runbooks
{
    public class GetAllRunbooksByProjectController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetAllRunbooksByProjectController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// The literal segment all outranks the {id} parameter of the single-runbook route, so
        /// projects/p1/runbooks/all reaches this action rather than a lookup of a runbook whose id
        /// is all.
        /// </summary>
        [HttpGet("projects/{projectId}/runbooks/all")]
        [DataVersionCacheEnabled(typeof(Runbook))]
        public async Task<RunbookResource[]> GetAllRunbooksByProject([StringDelimitedByCommaSupportEnabled("Ids", "ProjectIds")] GetAllRunbooksByProjectRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetAllRunbooksByProjectRequest, GetAllRunbooksByProjectResponse>(request, cancellationToken)).Runbooks;
        }

        /// <summary>
        /// This shares the method name with the action above; the trailing v2 segment keeps the two
        /// routes apart.
        /// </summary>
        [HttpGet("projects/{projectId}/runbooks/all/v2")]
        [DataVersionCacheEnabled(typeof(Runbook))]
        public async Task<GetAllRunbooksByProjectResponseV2> GetAllRunbooksByProject([StringDelimitedByCommaSupportEnabled("Ids")] GetAllRunbooksByProjectRequestV2 request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetAllRunbooksByProjectRequestV2, GetAllRunbooksByProjectResponseV2>(request, cancellationToken);
        }
    }
}
