namespace Octopus.Core.Model.Lifecycles.Retention;

/// <summary>
/// Keeps every release.
/// Every instance is equal to every other and shares one hash code.
/// </summary>
public class ForeverReleaseRetentionPolicy : ReleaseRetentionPolicy
{
    public override ReleaseRetentionPolicyType Type => ReleaseRetentionPolicyType.Forever;

    public override bool Equals(ReleaseRetentionPolicy? other) => other is not null && other.Type == ReleaseRetentionPolicyType.Forever;

    public override bool Equals(object? obj) => obj is ReleaseRetentionPolicy other && Equals(other);

    public override int GetHashCode() => Type.GetHashCode();

    public override string ToString() => "Keep forever";

    public override ForeverReleaseRetentionPolicy DeepClone() => new();
}
