/*
 * Forces an immediate signing key rotation through the rotator, allowed only for callers who may
 * delete signing keys.
 */
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Signing;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Signing;

public class RotateSigningKeysCommandV1Handler(ISigningKeyRotator signingKeyRotator, IAccessChecker<SigningKey> accessChecker) : IHandleCommand<RotateSigningKeysCommandV1, RotateSigningKeysResponseV1>
{
    public async Task<RotateSigningKeysResponseV1> Handle(RotateSigningKeysCommandV1 command, CancellationToken cancellationToken)
    {
        // CanDeleteDocumentType yields several results, and one allowed result is enough. An empty
        // set denies access and throws UnauthorizedAccessException before any rotation.
        if (!accessChecker.CanDeleteDocumentType().Any(r => r.Result.IsAllowed))
        {
            throw new UnauthorizedAccessException("You do not have permission to rotate signing keys.");
        }
        await signingKeyRotator.ForceRotate(cancellationToken);

        return new RotateSigningKeysResponseV1();
    }
}
