namespace Octopus.Core.Model.Lifecycles.Retention;

/// <summary>
/// Defers to the default release retention, which keeps releases forever.
/// Every instance is equal to every other and shares one hash code.
/// </summary>
public class DefaultReleaseRetentionPolicy : ReleaseRetentionPolicy
{
    public override ReleaseRetentionPolicyType Type => ReleaseRetentionPolicyType.Default;

    public override bool Equals(ReleaseRetentionPolicy? other) => other is not null && other.Type == ReleaseRetentionPolicyType.Default;

    public override bool Equals(object? obj) => obj is ReleaseRetentionPolicy other && Equals(other);

    public override int GetHashCode() => Type.GetHashCode();

    public override string ToString() => "Default";

    public override DefaultReleaseRetentionPolicy DeepClone() => new();
}
