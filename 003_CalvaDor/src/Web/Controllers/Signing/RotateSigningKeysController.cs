/*
 * Exposes an HTTP POST endpoint that rotates the signing keys by sending the bound command through
 * the mediator's Do pipeline. The route names no key, so which keys are rotated is left to the
 * command and its handler.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Signing.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Signing;

[ExperimentalApi]
public class RotateSigningKeysController(
    IMediator mediator) : SystemScopedApiController
{
    [HttpPost("signingkeys/rotate/v1")]
    public async Task<RotateSigningKeysResponseV1> RotateSigningKeys(
        RotateSigningKeysCommandV1 command,
        CancellationToken cancellationToken)
    {
        return await mediator.Do<RotateSigningKeysCommandV1, RotateSigningKeysResponseV1>(command, cancellationToken);
    }
}
