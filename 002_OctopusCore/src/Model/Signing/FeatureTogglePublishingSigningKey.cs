/*
 * Defines a signing key tied to the FeatureToggles registered system. Create gets an id, key pair
 * and creation time from the inherited GenerateKeyMaterial helper, passing it the TimeProvider,
 * and sets the system to RegisteredSystem.FeatureToggles.
 */
using System;
using Octopus.Core.Model.Signing.MessageContracts;

namespace Octopus.Core.Model.Signing;

public class FeatureTogglePublishingSigningKey : RegisteredSigningKey
{
    /// <summary>
    /// Protected, so outside code builds instances through Create, which always supplies
    /// RegisteredSystem.FeatureToggles.
    /// </summary>
    protected FeatureTogglePublishingSigningKey(
        RegisteredSigningKeyId id,
        RegisteredSystem system,
        SensitiveByteArray publicKey,
        SensitiveByteArray privateKey,
        DateTimeOffset created) : base(id, system, publicKey, privateKey, created)
    {
    }

    public static FeatureTogglePublishingSigningKey Create(TimeProvider timeProvider)
    {
        var (id, publicKey, privateKey, created) = GenerateKeyMaterial(timeProvider);
        return new FeatureTogglePublishingSigningKey(id, RegisteredSystem.FeatureToggles, publicKey, privateKey, created);
    }
}
