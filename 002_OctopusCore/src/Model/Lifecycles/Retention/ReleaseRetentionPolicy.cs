using System.Text.Json.Serialization;

namespace Octopus.Core.Model.Lifecycles.Retention;

/// <summary>
/// Each kind must supply its own equality, hashing, text and copy, because policies are compared
/// and copied only through this base.
/// </summary>
public abstract class ReleaseRetentionPolicy : IEquatable<ReleaseRetentionPolicy>
{
    public abstract ReleaseRetentionPolicyType Type { get; }
    public abstract ReleaseRetentionPolicy DeepClone();
    public abstract bool Equals(ReleaseRetentionPolicy? other);
    public abstract override bool Equals(object? obj);
    public abstract override int GetHashCode();
    public abstract override string ToString();

    public static DefaultReleaseRetentionPolicy Default() => new();

    public static ForeverReleaseRetentionPolicy KeepForever() => new();

    /// <summary>
    /// Ephemeral environments keep releases for 3 days.
    /// </summary>
    public static CountBasedReleaseRetentionPolicy EphemeralEnvironmentDefault() => new(3, RetentionPolicyUnit.Days);

    /// <summary>
    /// Default counts as keep-forever, like Forever. The value is derived, so it is not serialised.
    /// </summary>
    [JsonIgnore]
    public bool ShouldKeepForever => this is ForeverReleaseRetentionPolicy or DefaultReleaseRetentionPolicy;

    /// <summary>
    /// The static object.Equals returns true when both sides are null and false when only one is.
    /// Otherwise it calls the overridden Equals.
    /// </summary>
    public static bool operator ==(ReleaseRetentionPolicy left, ReleaseRetentionPolicy right) => Equals(left, right);
    public static bool operator !=(ReleaseRetentionPolicy left, ReleaseRetentionPolicy right) => !Equals(left, right);
}
