/*
 * Handles the command that activates a pending signing key. It passes the command's Id to the
 * signing key rotator and returns an empty response once that call completes.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Infrastructure.Signing;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Signing;

public class ActivatePendingSigningKeyCommandV1Handler : IHandleCommand<ActivatePendingSigningKeyCommandV1, ActivatePendingSigningKeyResponseV1>
{
    readonly ISigningKeyRotator signingKeyRotator;

    public ActivatePendingSigningKeyCommandV1Handler(ISigningKeyRotator signingKeyRotator)
    {
        this.signingKeyRotator = signingKeyRotator;
    }

    public async Task<ActivatePendingSigningKeyResponseV1> Handle(ActivatePendingSigningKeyCommandV1 command, CancellationToken cancellationToken)
    {
        // Any exception from the rotator propagates, so a failed activation produces no response.
        await signingKeyRotator.ActivatePendingSigningKey(command.Id, cancellationToken);
        return new ActivatePendingSigningKeyResponseV1();
    }
}
