/*
 * Returns previews for a set of lifecycles over HTTP GET as a LifecycleResource array taken from
 * the mediator's response, with the request's Ids property named to the
 * StringDelimitedByCommaSupportEnabled binder attribute.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Lifecycles
{
    public class GetLifecyclePreviewsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetLifecyclePreviewsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal "previews" beats the {id} template of lifecycles/{id}, so this is never
        /// treated as a lookup of a lifecycle with that id.
        /// </summary>
        [HttpGet("lifecycles/previews")]
        public async Task<LifecycleResource[]> GetLifecyclePreviews([StringDelimitedByCommaSupportEnabled(nameof(GetLifecyclePreviewsRequest.Ids))] GetLifecyclePreviewsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetLifecyclePreviewsRequest, GetLifecyclePreviewsResponse>(request, cancellationToken);
            return response.LifecyclePreviews;
        }
    }
}
