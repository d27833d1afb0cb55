/*
 * Exposes one GET endpoint, runbooks/all, that passes the bound request to the mediator and
 * returns only the Runbooks array from the handler's response.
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
    public class GetAllRunbooksController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetAllRunbooksController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The route has no projectId segment, so nothing project-specific comes from the path.
        /// ProjectIds is one of the two request properties named on the binder attribute.
        /// </summary>
        [HttpGet("runbooks/all")]
        [DataVersionCacheEnabled(typeof(Runbook))]
        public async Task<RunbookResource[]> GetAllRunbooks([StringDelimitedByCommaSupportEnabled("Ids", "ProjectIds")] GetAllRunbooksRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetAllRunbooksRequest, GetAllRunbooksResponse>(request, cancellationToken)).Runbooks;
        }
    }
}
