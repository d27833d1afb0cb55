namespace Octopus.Core.Model.Lifecycles.Retention;

/// <summary>
/// Defers to the default retention of deployed files.
/// Every instance is equal to every other and shares one hash code.
/// </summary>
public class DefaultTentacleRetentionPolicy : TentacleRetentionPolicy
{
    public override TentacleRetentionPolicyType Type => TentacleRetentionPolicyType.Default;

    public override bool Equals(TentacleRetentionPolicy? other) => other is not null && other.Type == TentacleRetentionPolicyType.Default;

    public override bool Equals(object? obj) => obj is TentacleRetentionPolicy other && Equals(other);

    public override int GetHashCode() => Type.GetHashCode();

    public override string ToString() => "Default";

    public override DefaultTentacleRetentionPolicy DeepClone() => new();
}
