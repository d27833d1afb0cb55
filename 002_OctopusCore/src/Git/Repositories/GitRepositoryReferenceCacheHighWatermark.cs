/*
 * Persists, for each repository URI, the last reference hash seen and when it was recorded. The ID
 * is the base64 SHA-1 of the URI string, and the hash is stored base64-encoded. IsMatch encodes a
 * new hash the same way before an ordinal string comparison, and UpdateFrom replaces both stored
 * values.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;

namespace Octopus.Core.Git.Repositories;

[SkipAutomaticAuditing]
public class GitRepositoryReferenceCacheHighWatermark : IId, ICanBePersisted
{
    public static string GenerateId(Uri uri)
    {
        return Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(uri.ToString())));
    }

    public static string GenerateHash(byte[] inputs)
    {
        return Convert.ToBase64String(inputs);
    }

    /// <summary>
    /// Used for deserialization, so its arguments are already-encoded strings and are stored
    /// without hashing or encoding again.
    /// </summary>
    [JsonConstructor]
    protected GitRepositoryReferenceCacheHighWatermark(string id, string referenceHash, DateTimeOffset lastUpdated)
    {
        Id = id;
        ReferenceHash = referenceHash;
        LastUpdated = lastUpdated;
    }

    public GitRepositoryReferenceCacheHighWatermark(Uri uri, byte[] referenceHash, DateTimeOffset lastUpdated) : this(
        GenerateId(uri),
        GenerateHash(referenceHash),
        lastUpdated)
    {
    }

    public string Id { get; protected set; }
    public string ReferenceHash { get; protected set; }
    public DateTimeOffset LastUpdated { get; protected set; }

    public void UpdateFrom(byte[] referenceHash, DateTimeOffset lastUpdated)
    {
        ReferenceHash = GenerateHash(referenceHash);
        LastUpdated = lastUpdated;
    }

    public bool IsMatch(byte[] referenceHash)
    {
        return GenerateHash(referenceHash).Equals(ReferenceHash);
    }
}
