/*
 * Exposes an HTTP POST endpoint that revokes the signing key named by the id route segment. It
 * sends the bound command through the mediator's Do pipeline and returns the handler's response.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Signing.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Signing;

[ExperimentalApi]
public class RevokeSigningKeyController(
    IMediator mediator) : SystemScopedApiController
{
    [HttpPost("signingkeys/{id}/revoke/v1")]
    public async Task<RevokeSigningKeyResponseV1> RevokeSigningKey(RevokeSigningKeyCommandV1 command, CancellationToken cancellationToken)
    {
        return await mediator.Do<RevokeSigningKeyCommandV1, RevokeSigningKeyResponseV1>(command, cancellationToken);
    }
}
