/*
 * Exposes an HTTP GET endpoint that returns the signing keys through the mediator's Request
 * pipeline, passing the handler's response back unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Signing.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Signing;

[ExperimentalApi]
public class GetAllSigningKeysController(
    IMediator mediator) : SystemScopedApiController
{
    // Lists all signing keys
    [HttpGet("signingkeys/v1")]
    public async Task<GetAllSigningKeysResponseV1> GetAllSigningKeys(GetAllSigningKeysRequestV1 request, CancellationToken cancellationToken)
    {
        // No filtering happens here, so which keys appear in the list, for example revoked ones,
        // is left to the handler.
        return await mediator.Request<GetAllSigningKeysRequestV1, GetAllSigningKeysResponseV1>(request, cancellationToken);
    }
}
