/*
 * Converts a publishing signing key into the infrastructure's private or public signing key type,
 * passing the key id's string value and the raw bytes of the matching half of the pair.
 */
using Octopus.Core.Infrastructure.Signing;
using CalvaDor.MessageContracts.Features.Toggles;

namespace Octopus.Core.Model.Toggles;

public static class FeatureTogglePublishingSigningKeyExtensionMethods
{
    public static PrivateSigningKey ToPrivateSigningKey(this FeatureTogglePublishingSigningKey signingKey)
    {
        return new PrivateSigningKey(signingKey.Id.Value, signingKey.PrivateKey.Value);
    }

    public static PublicSigningKey ToPublicSigningKey(this FeatureTogglePublishingSigningKey signingKey)
    {
        return new PublicSigningKey(signingKey.Id.Value, signingKey.PublicKey.Value);
    }
}
