/*
 * Defines a signing key tied to the AIProxy registered system. Create gets an id, key pair and
 * creation time from the inherited GenerateKeyMaterial helper, passing it the TimeProvider, and
 * sets the system to RegisteredSystem.AIProxy.
 */
using System;
using Octopus.Core.Model.Signing.MessageContracts;

namespace Octopus.Core.Model.Signing;

public class AIProxySigningKey : RegisteredSigningKey
{
    /// <summary>
    /// Protected, so outside code builds instances through Create, which fixes the system value.
    /// </summary>
    protected AIProxySigningKey(
        RegisteredSigningKeyId id,
        RegisteredSystem system,
        SensitiveByteArray publicKey,
        SensitiveByteArray privateKey,
        DateTimeOffset created) : base(id, system, publicKey, privateKey, created)

    {
    }

    public static AIProxySigningKey Create(TimeProvider timeProvider)
    {
        var (id, publicKey, privateKey, created) = GenerateKeyMaterial(timeProvider);
        return new AIProxySigningKey(id, RegisteredSystem.AIProxy, publicKey, privateKey, created);
    }
}
