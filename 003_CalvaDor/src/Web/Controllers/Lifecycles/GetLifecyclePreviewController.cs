/*
 * Serves a preview of one lifecycle over HTTP GET: the bound request goes to the mediator and the
 * response's LifecycleResource is returned, so a preview has the same shape as a normal lifecycle
 * resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Web.Controllers.Lifecycles
{
    public class GetLifecyclePreviewController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetLifecyclePreviewController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The "/preview" suffix after {id} keeps this route apart from the plain lifecycles/{id}
        /// GET.
        /// </summary>
        [HttpGet("lifecycles/{id}/preview")]
        public async Task<LifecycleResource> GetLifecyclePreview(GetLifecyclePreviewRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetLifecyclePreviewRequest, GetLifecyclePreviewResponse>(request, cancellationToken);
            return response.LifecycleResource;
        }
    }
}
