/*
 * Exposes GET runbooks, which passes the bound request to the mediator and returns the Runbooks
 * collection from the response.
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
    public class GetRunbooksController : SpaceScopedWithDefaultSpaceApiController
    {
        private readonly IMediator mediator;

        public GetRunbooksController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Ids is the only request property named on the binder attribute here. The route has no
        /// project or git segment.
        /// </summary>
        [HttpGet("runbooks")]
        public async Task<ResourceCollection<RunbookResource>> GetRunbooks([StringDelimitedByCommaSupportEnabled("Ids")] GetRunbooksRequest request, CancellationToken cancellationToken) 
            => (await mediator.Request<GetRunbooksRequest, GetRunbooksResponse>(request, cancellationToken)).Runbooks;
    }
}
