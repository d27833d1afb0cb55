/*
 * Holds signing keys supplied through Initialize. It hands out the private key used for signing,
 * plus public keys for validation, either all of them or only the unexpired ones.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Infrastructure.Signing
{
    public interface ISigningKeyCache
    {
        void Initialize(IReadOnlyCollection<SigningKey> signingKeys);
        PrivateSigningKey GetPrivateKeyForSigning();
        IReadOnlyCollection<PublicSigningKey> GetPublicKeysForValidation();
        IReadOnlyCollection<PublicSigningKey> GetUnexpiredPublicKeysForValidation();
    }
}
