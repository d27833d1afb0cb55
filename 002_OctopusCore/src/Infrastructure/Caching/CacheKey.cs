/*
 * Persisted cache key record that pairs a CacheKeyId with a freshly generated random value and its
 * creation time, kept out of auditing through the attribute and marker interface below.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;

namespace Octopus.Core.Infrastructure.Caching;

[SkipAutomaticAuditing]
public class CacheKey : IId, IId<string>, ICanBePersisted, IAmExcludedFromAuditFilterDocumentTypes // we do not need Auditing for this type
{
    protected CacheKey()
    { }

    public CacheKey(string id, CacheKeyId key, DateTimeOffset createdAt)
    {
        Id = id;
        KeyId = key;
        // Each constructed key gets a new value, so constructing a new record for the same KeyId
        // yields a different Value.
        Value = GenerateKey();
        CreatedAt = createdAt;
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, which matches the 32-character Value
    /// column limit.
    /// </summary>
    static string GenerateKey() => Guid.NewGuid().ToString("N");

    public string Id { get; protected set; } = null!;
    public CacheKeyId KeyId { get; protected set; } = null!;
    public string Value { get; protected set; } = null!;
    public DateTimeOffset CreatedAt { get; protected set; }
}
