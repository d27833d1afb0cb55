/*
 * Holds one ECDSA P-256 key pair together with an id, a creation time, an optional expiry and an
 * optional registration id. Create makes a fresh pair and a GUID id in its 32-hex-digit "N" form.
 * It stores the public half as SubjectPublicKeyInfo bytes and the private half as PKCS#8 bytes.
 * The Convert methods rebuild an ECDsa from those bytes and set the key id as KeyId, so the kid
 * header of signed tokens names this key.
 */
using System;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Infrastructure;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Toggles;
using Octopus.Time;

namespace Octopus.Core.Model.Toggles;

[SkipAutomaticAuditing]
public class FeatureTogglePublishingSigningKey : Aggregate, IId<FeatureTogglePublishingSigningKeyId>, ICanBePersisted
{
    FeatureTogglePublishingSigningKey(FeatureTogglePublishingSigningKeyId id, SensitiveByteArray publicKey, SensitiveByteArray privateKey, DateTimeOffset created)
    {
        Id = id;
        PublicKey = publicKey;
        PrivateKey = privateKey;
        Created = created;
    }

    public FeatureTogglePublishingSigningKeyId Id { get; private set; } = null!;
    public SensitiveByteArray PublicKey { get; private set; } = null!;
    public SensitiveByteArray PrivateKey { get; private set; } = null!;
    public DateTimeOffset Created { get; private set; }
    public DateTimeOffset? Expired { get; private set; }
    public string? RegistrationId { get; private set; }

    /// <summary>
    /// Only the first expiry time sticks; later calls leave it unchanged.
    /// </summary>
    public void Expire(DateTimeOffset expiredTime)
    {
        Expired ??= expiredTime;
    }

    public static FeatureTogglePublishingSigningKey Create(IClock clock)
    {
        var id = Guid.NewGuid().ToString("N");
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new FeatureTogglePublishingSigningKey(id.ToFeatureTogglePublishingSigningKeyId(), new SensitiveByteArray(ecdsa.ExportSubjectPublicKeyInfo()), new SensitiveByteArray(ecdsa.ExportPkcs8PrivateKey()), clock.GetUtcTime());
    }

    /// <summary>
    /// Rejects blank or whitespace ids with a DomainException; a later call overwrites an earlier
    /// id.
    /// </summary>
    public void RecordRegistration(string registrationId)
    {
        if (string.IsNullOrWhiteSpace(registrationId)) throw new DomainException("Registration ID must not be null or empty.");
        RegistrationId = registrationId;
    }

    /// <summary>
    /// Builds a new ECDsa from the stored PKCS#8 bytes on every call.
    /// </summary>
    public SecurityKey ConvertToPrivateSecurityKey()
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(PrivateKey.Value, out _);
        return new ECDsaSecurityKey(ecdsa)
        {
            KeyId = Id.Value
        };
    }

    public SigningCredentials GenerateSigningCredentials()
    {
        return new SigningCredentials(ConvertToPrivateSecurityKey(), GetAlgorithm());
    }

    /// <summary>
    /// ES256 is the algorithm that matches the P-256 curve used in Create.
    /// </summary>
    public string GetAlgorithm()
    {
        return SecurityAlgorithms.EcdsaSha256;
    }

    public SecurityKey ConvertToPublicSecurityKey()
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(PublicKey.Value, out _);
        return new ECDsaSecurityKey(ecdsa)
        {
            KeyId = Id.Value
        };
    }
}
