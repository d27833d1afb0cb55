/*
 * Defines the abstract base for release retention policies. Each kind supplies its Type
 * discriminator, cloning, equality, hashing and display text. Static factories build the standard
 * policies, and ShouldKeepForever groups the Forever and Default kinds. The == and != operators
 * route through object.Equals, so nulls are handled before the virtual Equals is reached. Two
 * parameterless kinds, Default and Forever, are defined here; their instances compare equal by
 * Type alone.
 */
using System.Text.Json.Serialization;

namespace Octopus.Core.Model.Lifecycles.Retention;

public abstract class ReleaseRetentionPolicy : IEquatable<ReleaseRetentionPolicy>
{
    /// <summary>
    /// The discriminator that ReleaseRetentionPolicyJsonConverter reads to pick the concrete class.
    /// </summary>
    public abstract ReleaseRetentionPolicyType Type { get; }
    public abstract ReleaseRetentionPolicy DeepClone();
    public abstract bool Equals(ReleaseRetentionPolicy? other);
    public abstract override bool Equals(object? obj);
    public abstract override int GetHashCode();
    public abstract override string ToString();

    public static DefaultReleaseRetentionPolicy Default() => new();

    public static ForeverReleaseRetentionPolicy KeepForever() => new();

    /// <summary>
    /// A new count-based policy each call: 3, in days.
    /// </summary>
    public static CountBasedReleaseRetentionPolicy EphemeralEnvironmentDefault() => new(3, RetentionPolicyUnit.Days);

    [JsonIgnore]
    public bool ShouldKeepForever => this is ForeverReleaseRetentionPolicy or DefaultReleaseRetentionPolicy;

    /// <summary>
    /// The static object.Equals returns true when both sides are null and false when only one is;
    /// otherwise it calls the left operand's Equals(object).
    /// </summary>
    public static bool operator ==(ReleaseRetentionPolicy left, ReleaseRetentionPolicy right) => Equals(left, right);
    public static bool operator !=(ReleaseRetentionPolicy left, ReleaseRetentionPolicy right) => !Equals(left, right);
}

/// <summary>
/// Defers to the default release retention, which keeps releases forever.
/// Every instance is equal to every other and shares one hash code.
/// </summary>
public class DefaultReleaseRetentionPolicy : ReleaseRetentionPolicy
{
    public override ReleaseRetentionPolicyType Type => ReleaseRetentionPolicyType.Default;

    /// <summary>
    /// Any policy reporting the Default type counts as equal, whatever its runtime class.
    /// </summary>
    public override bool Equals(ReleaseRetentionPolicy? other) => other is not null && other.Type == ReleaseRetentionPolicyType.Default;

    public override bool Equals(object? obj) => obj is ReleaseRetentionPolicy other && Equals(other);

    /// <summary>
    /// Hashes only the Type, matching the type-only equality above.
    /// </summary>
    public override int GetHashCode() => Type.GetHashCode();

    public override string ToString() => "Default";

    public override DefaultReleaseRetentionPolicy DeepClone() => new();
}

/// <summary>
/// Keeps every release.
/// Every instance is equal to every other and shares one hash code.
/// </summary>
public class ForeverReleaseRetentionPolicy : ReleaseRetentionPolicy
{
    public override ReleaseRetentionPolicyType Type => ReleaseRetentionPolicyType.Forever;

    /// <summary>
    /// Equal to any policy whose Type is Forever.
    /// </summary>
    public override bool Equals(ReleaseRetentionPolicy? other) => other is not null && other.Type == ReleaseRetentionPolicyType.Forever;

    public override bool Equals(object? obj) => obj is ReleaseRetentionPolicy other && Equals(other);

    public override int GetHashCode() => Type.GetHashCode();

    public override string ToString() => "Keep forever";

    public override ForeverReleaseRetentionPolicy DeepClone() => new();
}
