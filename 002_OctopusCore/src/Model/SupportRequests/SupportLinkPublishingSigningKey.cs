/*
 * Models an ECDSA P-256 signing key pair, persisted as an aggregate holding the public and private
 * key bytes. Create generates a fresh pair with a random id and the clock's UTC time, exporting
 * the private key as PKCS#8 and the public key as SubjectPublicKeyInfo. The Convert methods import
 * those bytes into new ECDsa instances and wrap them as security keys whose KeyId is the
 * aggregate's id. GenerateSigningCredentials pairs the private key with ES256. Extension methods
 * turn the aggregate into the signing infrastructure's key types, and the EF configuration makes
 * DataVersion a row version.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.SupportRequests;
using Octopus.Time;

namespace Octopus.Core.Model.SupportRequests
{
    public static class SupportLinkPublishingSigningKeyExtensionMethods
    {
        public static PrivateSigningKey ToPrivateSigningKey(this SupportLinkPublishingSigningKey signingKey)
        {
            return new PrivateSigningKey(signingKey.Id.Value, signingKey.PrivateKey.Value);
        }

        public static PublicSigningKey ToPublicSigningKey(this SupportLinkPublishingSigningKey signingKey)
        {
            return new PublicSigningKey(signingKey.Id.Value, signingKey.PublicKey.Value);
        }
    }

    [SkipAutomaticAuditing]
    public class SupportLinkPublishingSigningKey : Aggregate, IId<SupportLinkPublishingSigningKeyId>, ICanBePersisted
    {
        SupportLinkPublishingSigningKey(SupportLinkPublishingSigningKeyId id, SensitiveByteArray publicKey, SensitiveByteArray privateKey, DateTimeOffset created)
        {
            Id = id;
            PublicKey = publicKey;
            PrivateKey = privateKey;
            Created = created;
        }

        public SupportLinkPublishingSigningKeyId Id { get; private set; }

        public SensitiveByteArray PublicKey { get; private set; }

        public SensitiveByteArray PrivateKey { get; private set; }

        public DateTimeOffset Created { get; private set; }

        public DateTimeOffset? Expired { get; private set; }

        public string RegistrationId { get; private set; }

        /// <summary>
        /// Only the first call sets Expired; later calls keep the original expiry time.
        /// </summary>
        public void Expire(DateTimeOffset expiredTime)
        {
            if (Expired == null)
                Expired = expiredTime;
        }

        public static SupportLinkPublishingSigningKey Create(IClock clock)
        {
            // The "N" format gives 32 hex digits without hyphens, which becomes the key id and
            // later the KeyId on both security keys.
            var id = Guid.NewGuid().ToString("N");
            var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            return new SupportLinkPublishingSigningKey(
                id.ToSupportLinkPublishingSigningKeyId(),
                new SensitiveByteArray(ecdsa.ExportSubjectPublicKeyInfo()),
                new SensitiveByteArray(ecdsa.ExportPkcs8PrivateKey()),
                clock.GetUtcTime());
        }

        public void RecordRegistration(string registrationId)
        {
            // Null, empty and whitespace-only ids raise a DomainException and leave any earlier
            // RegistrationId unchanged.
            if (string.IsNullOrWhiteSpace(registrationId))
            {
                throw new Core.Model.Exceptions.DomainException("Registration ID must not be null or empty.");
            }
            RegistrationId = registrationId;
        }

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
        /// ES256 is ECDSA over the P-256 curve with SHA-256, matching the curve chosen in Create.
        /// </summary>
        public string GetAlgorithm() => "ES256";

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

    public class SupportLinkPublishingSigningKeyEntityTypeConfiguration : IEntityTypeConfiguration<SupportLinkPublishingSigningKey>
    {
        public void Configure(EntityTypeBuilder<SupportLinkPublishingSigningKey> builder)
        {
            // Row-version concurrency: an update fails if another writer changed the row after it
            // was loaded.
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
