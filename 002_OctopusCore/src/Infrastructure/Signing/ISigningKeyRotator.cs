/*
 * Rotates signing keys, either forced or only when required. A pending key can also be generated,
 * with a possibly null result, and later activated by its SigningKeyId.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Infrastructure.Signing
{
    public interface ISigningKeyRotator
    {
        Task ForceRotate(CancellationToken cancellationToken);
        Task RotateIfRequired(CancellationToken cancellationToken);
        Task<SigningKey?> GeneratePendingSigningKey(CancellationToken cancellationToken);
        Task ActivatePendingSigningKey(SigningKeyId signingKeyId, CancellationToken cancellationToken);
    }
}
