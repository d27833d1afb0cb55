/*
 * Returns lifecycles over HTTP GET as a ResourceCollection taken from the mediator's response,
 * with the request's Ids property named to the StringDelimitedByCommaSupportEnabled binder
 * attribute.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Lifecycles
{
    public class GetLifecyclesController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetLifecyclesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("lifecycles")]
        public async Task<ResourceCollection<LifecycleResource>> GetLifecycles([StringDelimitedByCommaSupportEnabled(nameof(GetLifecyclesRequest.Ids))] GetLifecyclesRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetLifecyclesRequest, GetLifecyclesResponse>(request, cancellationToken);
            return response.Lifecycles;
        }
    }
}
