/*
 * Models an ES256 signing key pair owned by one registered system, stored as SensitiveByteArray
 * DER blobs in one table whose System column selects the concrete subclass. Subclasses call
 * GenerateKeyMaterial for a fresh ID, key pair and creation time, then pass that tuple to the
 * protected constructor. At use time the stored bytes are turned back into IdentityModel keys: the
 * private key feeds SigningCredentials, the public key serves verification. Both keys carry Id as
 * their key ID.
 */
using System;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Signing.MessageContracts;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Signing
{
    [SkipAutomaticAuditing]
    public abstract class RegisteredSigningKey : Aggregate, IId<RegisteredSigningKeyId>, ICanBePersisted
    {
        protected RegisteredSigningKey(RegisteredSigningKeyId id, RegisteredSystem system, SensitiveByteArray publicKey, SensitiveByteArray privateKey, DateTimeOffset created)
        {
            Id = id;
            System = system;
            PublicKey = publicKey;
            PrivateKey = privateKey;
            Created = created;
        }

        public RegisteredSigningKeyId Id { get; private set; }
        public RegisteredSystem System { get; private set; }
        public SensitiveByteArray PublicKey { get; private set; }
        public SensitiveByteArray PrivateKey { get; private set; }
        public DateTimeOffset Created { get; private set; }
        public DateTimeOffset? Expired { get; private set; }
        public string? RegistrationId { get; private set; }
        /// <summary>
        /// Only the first expiry time is kept; later calls leave Expired unchanged.
        /// </summary>
        public void Expire(DateTimeOffset expiredTime) => Expired ??= expiredTime;

        // Signing algorithms other than ES256 will need to change this logic
        protected static (RegisteredSigningKeyId, SensitiveByteArray, SensitiveByteArray, DateTimeOffset) GenerateKeyMaterial(TimeProvider timeProvider)
        {
            // The "N" format gives 32 hex digits with no hyphens, and this same string becomes the
            // key ID.
            var id = Guid.NewGuid().ToString("N");

            // This key will be compatible with ES256 or ECDSA256
            // See what it should be be compatible with here https://datatracker.ietf.org/doc/rfc7518/?include_text=true
            var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

            var publicKeyId = id.ToRegisteredSigningKeyId();
            // The public key is exported as DER SubjectPublicKeyInfo and the private key as DER
            // PKCS#8, which are the formats ConvertToPublicSecurityKey and
            // ConvertToPrivateSecurityKey import.
            var publicKey = new SensitiveByteArray(ecdsa.ExportSubjectPublicKeyInfo());
            var privateKey = new SensitiveByteArray(ecdsa.ExportPkcs8PrivateKey());
            var created = timeProvider.GetUtcNow();

            return (publicKeyId, publicKey, privateKey, created);
        }

        public void RecordRegistration(string? registrationId)
        {
            // Null, empty and whitespace-only IDs are rejected; a valid ID replaces any earlier
            // one.
            if (string.IsNullOrWhiteSpace(registrationId))
            {
                throw new DomainException($"Registration ID must not be null or empty.");
            }
            RegistrationId = registrationId;
        }

        // Signing algorithms other than ES256 will need to change this logic
        public SecurityKey ConvertToPrivateSecurityKey()
        {
            // No curve is given here; the import takes the curve from the stored PKCS#8 data.
            var ecdsaCertKey = ECDsa.Create();
            ecdsaCertKey.ImportPkcs8PrivateKey(PrivateKey.Value, out var _);
            var securityKey = new ECDsaSecurityKey(ecdsaCertKey);
            // Setting KeyId to Id gives the private and public keys the same ID, so the key ID on
            // a signed token can be matched to its verification key.
            securityKey.KeyId = Id.Value;
            return securityKey;
        }

        public SigningCredentials GenerateSigningCredentials()
        {
            return new SigningCredentials(ConvertToPrivateSecurityKey(), GetAlgorithm());
        }

        // Signing algorithms other than ES256 will need to change this logic
        public string GetAlgorithm()
        {
            var algorithm = SecurityAlgorithms.EcdsaSha256;
            return algorithm;
        }

        // Signing algorithms other than ES256 will need to change this logic
        public SecurityKey ConvertToPublicSecurityKey()
        {
            var ecdsaCertKey = ECDsa.Create();
            ecdsaCertKey.ImportSubjectPublicKeyInfo(PublicKey.Value, out var _);
            var securityKey = new ECDsaSecurityKey(ecdsaCertKey);
            securityKey.KeyId = Id.Value;
            return securityKey;
        }
    }

    public class RegisteredSigningKeyEntityTypeConfiguration : IEntityTypeConfiguration<RegisteredSigningKey>
    {
        public void Configure(EntityTypeBuilder<RegisteredSigningKey> builder)
        {
            // The row version lets EF Core detect concurrent updates to one key.
            builder.Property(x => x.DataVersion).IsRowVersion();
            // Single-table inheritance: the System value mapped to each subclass decides which
            // subclass is built when a row is read.
            builder.HasDiscriminator(f => f.System)
                .HasValue<FeatureTogglePublishingSigningKey>(RegisteredSystem.FeatureToggles)
                .HasValue<SupportLinkPublishingSigningKey>(RegisteredSystem.SupportLinks)
                .HasValue<AIProxySigningKey>(RegisteredSystem.AIProxy);
        }
    }
}
