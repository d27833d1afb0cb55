/*
 * Defines a signing key tied to the SupportLinks registered system. Create gets an id, key pair
 * and creation time from the inherited GenerateKeyMaterial helper, passing it the TimeProvider,
 * and sets the system to RegisteredSystem.SupportLinks.
 */
using System;
using Octopus.Core.Model.Signing.MessageContracts;

namespace Octopus.Core.Model.Signing;

public class SupportLinkPublishingSigningKey : RegisteredSigningKey
{
    /// <summary>
    /// Protected, so outside code builds instances through Create, which always supplies
    /// RegisteredSystem.SupportLinks.
    /// </summary>
    protected SupportLinkPublishingSigningKey(
        RegisteredSigningKeyId id,
        RegisteredSystem system,
        SensitiveByteArray publicKey,
        SensitiveByteArray privateKey,
        DateTimeOffset created) : base(id, system, publicKey, privateKey, created)
    {
    }

    public static SupportLinkPublishingSigningKey Create(TimeProvider timeProvider)
    {
        var (id, publicKey, privateKey, created) = GenerateKeyMaterial(timeProvider);
        return new SupportLinkPublishingSigningKey(id, RegisteredSystem.SupportLinks, publicKey, privateKey, created);
    }
}
