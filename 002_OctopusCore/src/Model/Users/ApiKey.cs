/*
 * Models a user's API key and stores only a hash of the cleartext plus a short readable hint.
 * GenerateFor draws random bytes and turns them into an uppercase letters-and-digits string behind
 * a fixed prefix. It returns that cleartext once through an out parameter, and Create then hashes
 * it. The document Id is a SHA-1 digest of the cleartext, so a presented key can be found by Id
 * and then checked against the stored hash. Expiry drives a warning level that
 * TryUpdateExpirationWarning only ever moves forward. ApiKeyExport and ApiKeyAudit are flat copies
 * used for export/import and for auditing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Core.Util;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Model.Users
{
    /// <summary>
    /// Flat, settable copy of an ApiKey for export; ApiKey.Import rebuilds the aggregate from it.
    /// </summary>
    [IsExportModelFor(typeof(ApiKey))]
    public class ApiKeyExport
    {
        public string Id { get; set; }
        public string? Purpose { get; set; }
        public UserId UserId { get; set; }
        public EncodedPasswordHash ApiKeyHashed { get; set; }
        public string ApiKeyHint { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Expires { get; set; }
        public ExpirationWarning ExpirationWarning { get; set; }

        public byte[]? DataVersion { get; set; }

        [JsonConstructor]
        public ApiKeyExport()
        {
        }

        public ApiKeyExport(ApiKey input)
        {
            this.Id = input.Id;
            this.Purpose = input.Purpose;
            this.UserId = input.UserId;
            this.ApiKeyHashed = input.ApiKeyHashed;
            this.ApiKeyHint = input.ApiKeyHint;
            this.Created = input.Created;
            this.Expires = input.Expires;
            this.ExpirationWarning = input.ExpirationWarning;
            // Copies DataVersion into a new array so the export does not share the aggregate's
            // buffer; a null DataVersion stays null.
            this.DataVersion = input.DataVersion is not null ? [.. input.DataVersion] : null;
        }
    }

    /// <summary>
    /// Holds the same fields as the export except DataVersion; ApiKey.Audit builds it.
    /// </summary>
    public class ApiKeyAudit
    {
        public string Id { get; set; }
        public string Purpose { get; set; }
        public UserId UserId { get; set; }
        public EncodedPasswordHash ApiKeyHashed { get; set; }
        public string ApiKeyHint { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Expires { get; set; }
        public ExpirationWarning ExpirationWarning { get; set; }

        public ApiKeyAudit(ApiKey input)
        {
            this.Id = input.Id;
            this.Purpose = input.Purpose;
            this.UserId = input.UserId;
            this.ApiKeyHashed = input.ApiKeyHashed;
            this.ApiKeyHint = input.ApiKeyHint;
            this.Created = input.Created;
            this.Expires = input.Expires;
            this.ExpirationWarning = input.ExpirationWarning;
        }
    }

    public class ApiKeyEntityTypeConfiguration : IEntityTypeConfiguration<ApiKey>
    {
        public void Configure(EntityTypeBuilder<ApiKey> builder)
        {
            // Marks DataVersion as a row version that the database generates on insert and update
            // and uses as a concurrency token.
            builder
                .Property(x => x.DataVersion)
                .IsRowVersion();
        }
    }

    [DetailsNotAudited]
    [UniqueConstraint("ApiKeyUnique", "An error occurred when generating an API key.", nameof(ApiKey.ApiKeyHashed))]
    [GenerateIExportable(IgnoreProperties = [nameof(ApiKey.LastModified)])]
    [GenerateIAuditable(IgnoreProperties = [nameof(ApiKey.LastModified)])]
    public partial class ApiKey : Aggregate, IDocument, IExportable<ApiKey, ApiKeyExport>, IAuditable<ApiKeyAudit>
    {
        /// <summary>
        /// The number of key characters after the prefix that stay unmasked in the UI to
        /// help users keep track of their API keys.
        /// </summary>
        public static readonly int KeyCharactersToReveal = 4;

        /// <summary>
        /// How many days remaining before printing to logs that an API key is about to expire
        /// </summary>
        public const string FirstWarningDaysText = "20"; // We'd prefer the UI includes the number "20". Don't change without checking with the UI.
        /// <summary>
        /// Parsed from the text constant, so the number the UI shows and the number
        /// TryUpdateExpirationWarning uses stay the same.
        /// </summary>
        public static readonly int FirstWarningDays = int.Parse(FirstWarningDaysText);

        /// <summary>
        /// How many days remaining before printing a second set of warnings to logs that an API key is about to expire
        /// </summary>
        public const string SecondWarningDaysText = "10"; // We'd prefer the UI includes the number "10". Don't change without checking with the UI.
        public static readonly int SecondWarningDays = int.Parse(SecondWarningDaysText);

        public const char MaskingCharacter = '•';

        /// <summary>
        /// Does not include the uncovered portion
        /// </summary>
        private const int DesiredEntropyBits = 124; // 124 bits is comfortably more than UUID and GUID, and enough to avoid attention in some security contexts
        /// <summary>
        /// log2(36) ≈ 5.17 bits, because MakeOpaqueKey drops Base64 symbols and uppercases the
        /// rest, which leaves 26 letters and 10 digits.
        /// </summary>
        private static readonly double BitsPerCharacter = Math.Log2(36); // Generated numbers use letters and digits
        /// <summary>
        /// Worked example: 124 / 5.17 ≈ 23.99, rounded up to 24, plus the 4 revealed characters
        /// gives 28 characters after the prefix.
        /// </summary>
        private static readonly int MinimumKeyCharacters = (int)Math.Ceiling(DesiredEntropyBits / BitsPerCharacter) + KeyCharactersToReveal;
        /// <summary>
        /// Worked example: ceil(28 × 0.75) = 21, plus 3 spare gives 24 bytes. Base64 turns these
        /// into 32 characters with no padding, which leaves room for the '+' and '/' that
        /// MakeOpaqueKey strips.
        /// </summary>
        public static readonly int ApiKeyEntropyBytes = (int)Math.Ceiling(MinimumKeyCharacters * 0.75) + 3; // Base64 strings average 1.33 characters per byte

        public static readonly string Prefix = "API-";

        /// <summary>
        /// A single static instance shared by every caller; MakeOpaqueKey locks on it around each
        /// fill.
        /// </summary>
        private static readonly RandomNumberGenerator RandomSource = RandomNumberGenerator.Create();

        /// <summary>
        /// Used by the JSON deserializer and chained by the full constructor, so ExpirationWarning
        /// starts at None.
        /// </summary>
        [JsonConstructor]
        ApiKey()
        {
            ExpirationWarning = ExpirationWarning.None;
        }

        ApiKey(string id, UserId userId, string purpose, EncodedPasswordHash apiKeyHashed, string apiKeyHint, DateTimeOffset created, DateTimeOffset? expires) : this()
        {
            Id = id;
            UserId = userId;
            Purpose = purpose;
            ApiKeyHashed = apiKeyHashed;
            ApiKeyHint = apiKeyHint;
            Created = created;
            Expires = expires;
        }

        public string Id { get; private set; } = null!;

        /// <summary>
        /// The display name is the purpose plus the masked key, as built by ToString.
        /// </summary>
        string INamed.Name => ToString();

        public string Purpose { get; private set; } = null!;

        public UserId UserId { get; private set; } = null!;

        public EncodedPasswordHash ApiKeyHashed { get; private set; } = null!;

        /// <summary>
        /// The hint followed by eight mask characters (Prefix.Length + 4), or empty when no hint is
        /// stored; for example "API-ABCD" becomes "API-ABCD••••••••".
        /// </summary>
        [JsonIgnore]
        public string ApiKeyMasked => string.IsNullOrWhiteSpace(ApiKeyHint) ? string.Empty : ApiKeyHint + new string(MaskingCharacter, Prefix.Length + 4);

        public string ApiKeyHint { get; private set; } = null!;

        public DateTimeOffset Created { get; private set; }

        /// <summary>
        /// When an API key expires, it is automatically revoked.
        /// </summary>
        public DateTimeOffset? Expires { get; private set; }

        public ExpirationWarning ExpirationWarning { get; private set; }

        /// <summary>
        /// Replaces the stored hash with a new hash of the cleartext from the current API key
        /// hasher.
        /// </summary>
        public void UpgradeHash(string cleartextApiKey)
        {
            // The Id is derived from the cleartext, so a mismatch means the caller holds a
            // different key and the hash must stay as it is.
            if (GetDocumentId(cleartextApiKey) != Id)
            {
                throw new DomainException("Cannot upgrade API key with a different cleartext key.");
            }

            ApiKeyHashed = PasswordHasher.ForApiKeys.Hash(cleartextApiKey);
        }

        [Obsolete("Only used for compatibility with Migrator.")]
        public void ChangeUser(UserId userId)
        {
            UserId = userId;
        }

        /// <summary>
        /// The only path that hands out the cleartext; afterwards the aggregate keeps just the hash
        /// and the hint.
        /// </summary>
        public static ApiKey GenerateFor(UserId userId, string purpose, DateTimeOffset? expires, out string apiKey)
        {
            apiKey = MakeOpaqueKey();
            return Create(userId, purpose, expires, apiKey);
        }

        public static ApiKey Create(UserId userId, string purpose, DateTimeOffset? expires, string apiKey)
        {
            var apiKeyHashed = PasswordHasher.ForApiKeys.Hash(apiKey);
            // The hint is the first 8 characters, the prefix plus KeyCharactersToReveal, so a key
            // shorter than 8 characters makes this range throw. Created comes from the system UTC
            // clock, not from an IClock.
            return new ApiKey(ApiKey.GetDocumentId(apiKey), userId, purpose, apiKeyHashed, apiKey[..(Prefix.Length + ApiKey.KeyCharactersToReveal)], DateTimeOffset.UtcNow, expires);
        }

        /// <summary>
        /// Deterministic, so the same cleartext always yields the same Id; Create and UpgradeHash
        /// both rely on this.
        /// </summary>
        public static string GetDocumentId(string apiKey)
        {
            var source = "Octopus-ApiKey-" + apiKey;
            byte[] hash;
            using (var stringHash = SHA1.Create())
            {
                hash = stringHash.ComputeHash(Encoding.UTF8.GetBytes(source));
            }

            // A 20-byte SHA-1 digest becomes 28 Base64 characters. The filter below drops '+', '/'
            // and '=', so only letters and digits follow the "apikeys-" prefix.
            var id = Convert.ToBase64String(hash);
            id = "apikeys-" + new string(
            [
                .. id.Where(char.IsLetterOrDigit),
            ]);
            return id;
        }

        /// <summary>
        /// A null Expires never expires, and the exact expiry instant already counts as expired.
        /// </summary>
        public bool IsExpired(IClock clock)
        {
            return Expires is not null && Expires <= clock.GetUtcTime();
        }

        /// <summary>
        /// Picks the most severe level that applies: Expired first, then the 10-day window, then
        /// the 20-day window. It returns true only when the stored level changes. Worked example:
        /// Expires 15 days ahead misses the 10-day check but falls within 20 days, so the level
        /// becomes FirstWarning; at 5 days ahead it becomes SecondWarning. A null Expires returns
        /// false.
        /// </summary>
        public bool TryUpdateExpirationWarning(DateTimeOffset utcNow)
        {
            if (Expires is null) return false;

            if (Expires <= utcNow) return ChangeExpirationWarning(ExpirationWarning.Expired);
            if (Expires <= utcNow.AddDays(SecondWarningDays)) return ChangeExpirationWarning(ExpirationWarning.SecondWarning);
            if (Expires <= utcNow.AddDays(FirstWarningDays)) return ChangeExpirationWarning(ExpirationWarning.FirstWarning);
            return false;
        }

        bool ChangeExpirationWarning(ExpirationWarning expirationWarning)
        {
            // Levels move only forward in enum order; asking for a level lower than the stored one
            // throws instead of stepping back.
            if (expirationWarning < ExpirationWarning) throw new InvalidOperationException($"Cannot transition from {ExpirationWarning} back to {expirationWarning}");
            // Same level as before, so there is nothing to persist and no change is reported.
            if (expirationWarning == ExpirationWarning) return false;
            ExpirationWarning = expirationWarning;
            return true;
        }

        static string MakeOpaqueKey()
        {
            string opaqueKey;
            var buffer = new byte[ApiKeyEntropyBytes];
            // Repeats until at least MinimumKeyCharacters characters survive the filter. With 24
            // bytes giving 32 Base64 characters, another round is needed only if more than four of
            // them are '+' or '/'.
            do
            {
                // Serialises access to the shared generator across threads.
                lock (RandomSource)
                {
                    RandomSource.GetBytes(buffer);
                }

                // Keeps only letters and digits and uppercases them, so the alphabet matches the
                // 36 symbols that BitsPerCharacter assumes; the result may be longer than the
                // minimum.
                opaqueKey = new string(
                [
                    .. Convert.ToBase64String(buffer)
                        .Where(char.IsLetterOrDigit),
                ]).ToUpperInvariant();
            } while (opaqueKey.Length < MinimumKeyCharacters);

            return Prefix + opaqueKey;
        }

        public override string ToString()
        {
            // Worked example: an empty purpose and an empty hint give just "General-purpose API
            // key"; when a hint exists, the masked key follows in parentheses.
            var purpose = string.IsNullOrWhiteSpace(Purpose) ? "General-purpose API key" : Purpose;
            var maskedKey = string.IsNullOrWhiteSpace(ApiKeyMasked) ? string.Empty : " (" + ApiKeyMasked + ")";
            return (purpose + maskedKey).Trim();
        }

        public ApiKeyAudit Audit()
        {
            return new(this);
        }

        /// <summary>
        /// Used by Import. It copies the export's fields except DataVersion and does not chain to
        /// the parameterless constructor, so ExpirationWarning comes only from the export.
        /// </summary>
        ApiKey(ApiKeyExport input)
        {
            this.Id = input.Id;
            this.Purpose = input.Purpose;
            this.UserId = input.UserId;
            this.ApiKeyHashed = input.ApiKeyHashed;
            this.ApiKeyHint = input.ApiKeyHint;
            this.Created = input.Created;
            this.Expires = input.Expires;
            this.ExpirationWarning = input.ExpirationWarning;
        }

        public static ApiKey Import(ApiKeyExport other) => new(other);

        public ApiKeyExport Export() => new(this);
    }
}
