/*
 * Holds an ECDSA P-256 key pair for signing tokens, kept as SubjectPublicKeyInfo and PKCS#8 bytes.
 * Create makes a fresh pair with a random identifier. The two Convert methods rebuild an ECDsa key
 * from the stored bytes and set the identifier as KeyId, so a signed token names the key needed to
 * verify it. Expire records an expiry time once.
 */
using System;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Model.Variables;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.FeatureToggles;

namespace Octopus.Core.Model.Projects;
public class FeatureToggleClientIdentifierSigningKey(FeatureToggleClientIdentifierSigningKeyId id, SensitiveByteArray publicKey, SensitiveByteArray privateKey) : IDeepCloneable<FeatureToggleClientIdentifierSigningKey>
{
    public FeatureToggleClientIdentifierSigningKeyId Id { get; } = id;
    public SensitiveByteArray PublicKey { get; } = publicKey;
    public SensitiveByteArray PrivateKey { get; } = privateKey;
    public DateTimeOffset? Expired { get; private set; }

    public static FeatureToggleClientIdentifierSigningKey Create()
    {
        // Guid format "N" gives 32 hex digits with no hyphens, which becomes the key id.
        var id = Guid.NewGuid().ToString("N").ToFeatureToggleClientIdentifierSigningKeyId();

        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = new SensitiveByteArray(key.ExportSubjectPublicKeyInfo());
        var privateKey = new SensitiveByteArray(key.ExportPkcs8PrivateKey());

        var signingKey = new FeatureToggleClientIdentifierSigningKey(id, publicKey, privateKey);
        return signingKey;
    }

    public void Expire(DateTimeOffset expiredTime)
    {
        // ??= keeps the first expiry time, so later calls leave it unchanged.
        Expired ??= expiredTime;
    }

    public SecurityKey ConvertToPrivateSecurityKey()
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(PrivateKey.Value, out var bytesRead);
        var securityKey = new ECDsaSecurityKey(key);
        securityKey.KeyId = Id.Value;
        return securityKey;
    }

    /// <summary>
    /// ES256 pairs ECDSA on P-256 with SHA-256, which matches the curve used in Create.
    /// </summary>
    public SigningCredentials GenerateSigningCredentials() => new(ConvertToPrivateSecurityKey(), GetAlgorithm());

    public string GetAlgorithm() => "ES256";

    public SecurityKey ConvertToPublicSecurityKey()
    {
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(PublicKey.Value, out var bytesRead);
        var securityKey = new ECDsaSecurityKey(key);
        securityKey.KeyId = Id.Value;
        return securityKey;
    }

    /// <summary>
    /// Expired is set in the initializer because the constructor does not take it.
    /// </summary>
    public FeatureToggleClientIdentifierSigningKey DeepClone() => new(Id, PublicKey.DeepClone(), PrivateKey.DeepClone())
    {
        Expired = Expired
    };
}
