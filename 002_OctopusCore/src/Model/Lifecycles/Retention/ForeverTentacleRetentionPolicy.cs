namespace Octopus.Core.Model.Lifecycles.Retention;

/// <summary>
/// Keeps every deployed file.
/// Every instance is equal to every other and shares one hash code.
/// </summary>
public class ForeverTentacleRetentionPolicy : TentacleRetentionPolicy
{
    public override TentacleRetentionPolicyType Type => TentacleRetentionPolicyType.Forever;

    public override bool Equals(TentacleRetentionPolicy? other) => other is not null && other.Type == TentacleRetentionPolicyType.Forever;

    public override bool Equals(object? obj) => obj is TentacleRetentionPolicy other && Equals(other);

    public override int GetHashCode() => Type.GetHashCode();

    public override string ToString() => "Keep forever";

    public override ForeverTentacleRetentionPolicy DeepClone() => new();
}
