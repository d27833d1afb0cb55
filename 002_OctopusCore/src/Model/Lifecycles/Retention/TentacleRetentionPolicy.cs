namespace Octopus.Core.Model.Lifecycles.Retention;

/// <summary>
/// Base for the rule on how many deployed files are kept. Unlike the release policy, it does not
/// require ToString.
/// </summary>
public abstract class TentacleRetentionPolicy : IEquatable<TentacleRetentionPolicy>
{
    public abstract TentacleRetentionPolicyType Type { get; }
    public abstract TentacleRetentionPolicy DeepClone();
    public abstract bool Equals(TentacleRetentionPolicy? other);
    public abstract override bool Equals(object? obj);
    public abstract override int GetHashCode();

    public static DefaultTentacleRetentionPolicy Default() => new();

    /// <summary>
    /// Ephemeral environments keep files for 3 days.
    /// </summary>
    public static CountBasedTentacleRetentionPolicy EphemeralEnvironmentDefault() => new(3, RetentionPolicyUnit.Days);

    /// <summary>
    /// Null on either side is handled by the static object.Equals before the overridden Equals
    /// runs.
    /// </summary>
    public static bool operator ==(TentacleRetentionPolicy left, TentacleRetentionPolicy right) => Equals(left, right);
    public static bool operator !=(TentacleRetentionPolicy left, TentacleRetentionPolicy right) => !Equals(left, right);
}
