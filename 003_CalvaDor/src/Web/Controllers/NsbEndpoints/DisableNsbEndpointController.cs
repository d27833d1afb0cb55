/*
 * Exposes a POST route under the debug/ prefix that disables the named Nsb endpoint. It passes the
 * bound command to the mediator and returns the handler's response unchanged, and
 * ApiExplorerSettings keeps the route out of generated API descriptions.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.NsbEndpoints;

namespace CalvaDor.Web.Controllers.NsbEndpoints;

[ApiExplorerSettings(IgnoreApi = true)]
public class DisableNsbEndpointController : SystemScopedApiController
{
    private readonly IMediator mediator;

    public DisableNsbEndpointController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The action does no validation or mapping of its own, so any check on the endpoint name or
    /// its existence has to live in the command's handler.
    /// </summary>
    [HttpPost("debug/nsbendpoints/{endpointName}/disable")]
    public async Task<DisableNsbEndpointResponse> DisableNsbEndpoint(DisableNsbEndpointCommand command, CancellationToken cancellationToken)
        => await mediator.Do(command, cancellationToken);
}
