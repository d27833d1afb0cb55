/*
 * Asks the signing key rotator to create a pending signing key and answers with the new key's id
 * only, so no key material is returned.
 */
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Infrastructure.Signing;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Signing;

public class GeneratePendingSigningKeyCommandV1Handler(ISigningKeyRotator signingKeyRotator) : IHandleCommand<GeneratePendingSigningKeyCommandV1, GeneratePendingSigningKeyResponseV1>
{
    public async Task<GeneratePendingSigningKeyResponseV1> Handle(GeneratePendingSigningKeyCommandV1 command, CancellationToken cancellationToken)
    {
        var signingKey = await signingKeyRotator.GeneratePendingSigningKey(cancellationToken);
        return new GeneratePendingSigningKeyResponseV1(signingKey.Id);
    }
}
