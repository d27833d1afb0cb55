/*
 * Defines the abstract base for tentacle retention policies, plus parameterless Default and
 * Forever kinds. It parallels the release base, but declares no abstract ToString, no keep-forever
 * factory and no ShouldKeepForever. Equality of the two parameterless kinds rests on Type alone.
 * The == and != operators go through object.Equals, which deals with nulls first.
 */
namespace Octopus.Core.Model.Lifecycles.Retention;

public abstract class TentacleRetentionPolicy : IEquatable<TentacleRetentionPolicy>
{
    /// <summary>
    /// The discriminator that TentacleRetentionPolicyJsonConverter reads to choose the concrete
    /// class.
    /// </summary>
    public abstract TentacleRetentionPolicyType Type { get; }
    public abstract TentacleRetentionPolicy DeepClone();
    public abstract bool Equals(TentacleRetentionPolicy? other);
    public abstract override bool Equals(object? obj);
    public abstract override int GetHashCode();

    public static DefaultTentacleRetentionPolicy Default() => new();

    /// <summary>
    /// A new 3-day count-based policy on each call.
    /// </summary>
    public static CountBasedTentacleRetentionPolicy EphemeralEnvironmentDefault() => new(3, RetentionPolicyUnit.Days);

    /// <summary>
    /// Both null compares equal and one null compares unequal; otherwise the left operand's
    /// Equals(object) decides.
    /// </summary>
    public static bool operator ==(TentacleRetentionPolicy left, TentacleRetentionPolicy right) => Equals(left, right);
    public static bool operator !=(TentacleRetentionPolicy left, TentacleRetentionPolicy right) => !Equals(left, right);
}

/// <summary>
/// Defers to the default retention of deployed files.
/// Every instance is equal to every other and shares one hash code.
/// </summary>
public class DefaultTentacleRetentionPolicy : TentacleRetentionPolicy
{
    public override TentacleRetentionPolicyType Type => TentacleRetentionPolicyType.Default;

    /// <summary>
    /// Equal to any policy whose Type is Default, regardless of its runtime class.
    /// </summary>
    public override bool Equals(TentacleRetentionPolicy? other) => other is not null && other.Type == TentacleRetentionPolicyType.Default;

    public override bool Equals(object? obj) => obj is TentacleRetentionPolicy other && Equals(other);

    /// <summary>
    /// Hash depends only on Type, consistent with type-only equality.
    /// </summary>
    public override int GetHashCode() => Type.GetHashCode();

    public override string ToString() => "Default";

    public override DefaultTentacleRetentionPolicy DeepClone() => new();
}

/// <summary>
/// Keeps every deployed file.
/// Every instance is equal to every other and shares one hash code.
/// </summary>
public class ForeverTentacleRetentionPolicy : TentacleRetentionPolicy
{
    public override TentacleRetentionPolicyType Type => TentacleRetentionPolicyType.Forever;

    /// <summary>
    /// Any policy reporting the Forever type is equal to this one.
    /// </summary>
    public override bool Equals(TentacleRetentionPolicy? other) => other is not null && other.Type == TentacleRetentionPolicyType.Forever;

    public override bool Equals(object? obj) => obj is TentacleRetentionPolicy other && Equals(other);

    public override int GetHashCode() => Type.GetHashCode();

    public override string ToString() => "Keep forever";

    public override ForeverTentacleRetentionPolicy DeepClone() => new();
}
