/*
 * Serves a GET under the debug route for the status of Nsb endpoints, with no name in the route.
 * It forwards the bound request to the mediator and returns its response unchanged, and is hidden
 * from generated API descriptions.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.NsbEndpoints;

namespace CalvaDor.Web.Controllers.NsbEndpoints
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetNsbEndpointStatusController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetNsbEndpointStatusController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("debug/nsbendpoints")]
        public async Task<GetNsbEndpointStatusResponse> GetNsbEndpointStatus(GetNsbEndpointStatusRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request<GetNsbEndpointStatusRequest, GetNsbEndpointStatusResponse>(request, cancellationToken);
        }
    }
}
