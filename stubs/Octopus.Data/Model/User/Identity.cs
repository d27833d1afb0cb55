// Stand-in for the Octopus.Data library (outside code that no registry here serves): written from this program's calls.
using Newtonsoft.Json;

namespace Octopus.Data.Model.User;

/// <summary>
/// How one identity provider knows a user: the provider's name and the claims it made (email,
/// subject, display name ...). Identifying claims are the ones a sign-in is matched on.
/// </summary>
public class Identity : IEquatable<Identity>
{
    List<IdentityClaim> identityClaims = new();

    [JsonConstructor]
    protected Identity()
    {
        IdentityProviderName = string.Empty;
    }

    public Identity(string identityProviderName)
    {
        IdentityProviderName = identityProviderName ?? throw new ArgumentNullException(nameof(identityProviderName));
    }

    public string IdentityProviderName { get; private set; }

    /// <summary>The claims as stored, one row each.</summary>
    public ICollection<IdentityClaim> IdentityClaims
    {
        get => identityClaims;
        private set => identityClaims = value?.ToList() ?? new List<IdentityClaim>();
    }

    /// <summary>The claims by their type (key); keys compare without regard to case.</summary>
    [JsonIgnore]
    public IReadOnlyDictionary<string, IdentityClaim> Claims
        => identityClaims.GroupBy(c => c.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);

    /// <summary>The values of the identifying claims, which a search for the user may match.</summary>
    [JsonIgnore]
    public IEnumerable<string> SearchableIdentifiers
        => identityClaims.Where(c => c.IsIdentifyingClaim && !string.IsNullOrWhiteSpace(c.Value)).Select(c => c.Value);

    /// <summary>Adds a claim, replacing one of the same type.</summary>
    public Identity AddClaim(string claimType, string value, bool isIdentifyingClaim, bool isServerSideOnly = false)
    {
        identityClaims.RemoveAll(c => string.Equals(c.Key, claimType, StringComparison.OrdinalIgnoreCase));
        identityClaims.Add(new IdentityClaim(claimType, value, isIdentifyingClaim, isServerSideOnly));
        return this;
    }

    public void RemoveClaim(string claimType, IdentityClaim claim)
    {
        identityClaims.RemoveAll(c => ReferenceEquals(c, claim) || (string.Equals(c.Key, claimType, StringComparison.OrdinalIgnoreCase) && c.Equals(claim)));
    }

    /// <summary>Changes the value of a claim; a claim type the identity lacks is added as a non-identifying claim.</summary>
    public void ChangeClaim(string claimType, string newValue)
    {
        var existing = identityClaims.LastOrDefault(c => string.Equals(c.Key, claimType, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            AddClaim(claimType, newValue, false);
            return;
        }

        existing.ChangeValue(newValue);
    }

    public bool Equals(Identity? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        if (!string.Equals(IdentityProviderName, other.IdentityProviderName, StringComparison.OrdinalIgnoreCase)) return false;
        var mine = Claims;
        var theirs = other.Claims;
        return mine.Count == theirs.Count && mine.All(kv => theirs.TryGetValue(kv.Key, out var claim) && kv.Value.Equals(claim));
    }

    public override bool Equals(object? obj) => obj is Identity other && Equals(other);

    public override int GetHashCode()
    {
        var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(IdentityProviderName ?? string.Empty);
        foreach (var claim in identityClaims.Where(c => c.IsIdentifyingClaim))
            hash ^= claim.GetHashCode();
        return hash;
    }

    public override string ToString() => IdentityProviderName;
}

/// <summary>One claim an identity provider made about a user.</summary>
public class IdentityClaim : IEquatable<IdentityClaim>
{
    [JsonConstructor]
    protected IdentityClaim()
    {
        Key = string.Empty;
        Value = string.Empty;
    }

    public IdentityClaim(string key, string value, bool isIdentifyingClaim, bool isServerSideOnly = false)
    {
        Key = key;
        Value = value;
        IsIdentifyingClaim = isIdentifyingClaim;
        IsServerSideOnly = isServerSideOnly;
    }

    public string Key { get; private set; }
    public string Value { get; private set; }

    /// <summary>Sign-ins are matched on identifying claims.</summary>
    public bool IsIdentifyingClaim { get; private set; }

    /// <summary>A claim the server keeps to itself and never shows.</summary>
    public bool IsServerSideOnly { get; private set; }

    internal void ChangeValue(string value) => Value = value;

    public bool Equals(IdentityClaim? other)
        => other is not null
           && string.Equals(Key, other.Key, StringComparison.OrdinalIgnoreCase)
           && string.Equals(Value, other.Value, StringComparison.Ordinal)
           && IsIdentifyingClaim == other.IsIdentifyingClaim
           && IsServerSideOnly == other.IsServerSideOnly;

    public override bool Equals(object? obj) => obj is IdentityClaim other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(Key ?? string.Empty), Value, IsIdentifyingClaim, IsServerSideOnly);
}
