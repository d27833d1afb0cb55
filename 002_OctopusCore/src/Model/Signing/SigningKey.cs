/*
 * Models a standalone signing key pair with an ID, a creation time, and one-time activation and
 * expiry stamps, mapped by EF Core with a row-version concurrency check.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Signing
{
    public class SigningKey : Aggregate, IId<SigningKeyId>, ICanBePersisted
    {
        /// <summary>
        /// Leaves every property unset; because it is private, only this class or reflection-based
        /// code such as EF Core can call it.
        /// </summary>
        private SigningKey()
        {

        }

        public SigningKey(SigningKeyId id, SensitiveByteArray publicKey, SensitiveByteArray privateKey, DateTimeOffset created)
        {
            Id = id;
            PublicKey = publicKey;
            PrivateKey = privateKey;
            Created = created;
        }

        public SigningKeyId Id { get; private set; }
        public SensitiveByteArray PublicKey { get; private set; }
        public SensitiveByteArray PrivateKey { get; private set; }
        public DateTimeOffset Created { get; private set; }
        public DateTimeOffset? Activated { get; private set; }
        public DateTimeOffset? Expired { get; private set; }
        /// <summary>
        /// Both stamps keep their first value, so Activate(t1) followed by Activate(t2) leaves
        /// Activated at t1.
        /// </summary>
        public void Activate(DateTimeOffset activationTime) => Activated ??= activationTime;
        public void Expire(DateTimeOffset expiredTime) => Expired ??= expiredTime;

        public static SigningKey Create(byte[] publicKey, byte[] privateKey, DateTimeOffset created)
        {
            // The ID is a new GUID in "N" form, so every call yields a distinct key even when
            // given the same bytes.
            var key = new SigningKey(Guid.NewGuid().ToString("N").ToSigningKeyId(), new SensitiveByteArray(publicKey), new SensitiveByteArray(privateKey), created);
            return key;
        }
    }

    public class SigningKeyEntityTypeConfiguration : IEntityTypeConfiguration<SigningKey>
    {
        public void Configure(EntityTypeBuilder<SigningKey> builder)
        {
            builder.Property(x => x.DataVersion).IsRowVersion();
        }
    }
}
