/*
 * Handles a POST under the debug route that enables the Nsb endpoint named in the route. The bound
 * command is passed to the mediator and its response returned whole, and the controller is hidden
 * from generated API descriptions.
 */
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.NsbEndpoints;

namespace CalvaDor.Web.Controllers.NsbEndpoints
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class EnableNsbEndpointController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public EnableNsbEndpointController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("debug/nsbendpoints/{endpointName}/enable")]
        public async Task<EnableNsbEndpointResponse> EnableNsbEndpoint(EnableNsbEndpointCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<EnableNsbEndpointCommand, EnableNsbEndpointResponse>(command, cancellationToken);
        }
    }
}
