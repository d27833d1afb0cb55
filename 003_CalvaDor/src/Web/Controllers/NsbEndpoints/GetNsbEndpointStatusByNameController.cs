/*
 * Serves a GET under the debug route for the status of the Nsb endpoint named in the route. The
 * bound request is answered by the mediator and its response is returned whole, and the controller
 * stays out of generated API descriptions.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.NsbEndpoints;

namespace CalvaDor.Web.Controllers.NsbEndpoints
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetNsbEndpointStatusByNameController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetNsbEndpointStatusByNameController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("debug/nsbendpoints/{endpointName}")]
        public async Task<GetNsbEndpointStatusByNameResponse> GetNsbEndpointStatusByName(
            GetNsbEndpointStatusByNameRequest request,
            CancellationToken cancellationToken)
        {
            return await mediator.Request<GetNsbEndpointStatusByNameRequest, GetNsbEndpointStatusByNameResponse>(request, cancellationToken);
        }
    }
}
