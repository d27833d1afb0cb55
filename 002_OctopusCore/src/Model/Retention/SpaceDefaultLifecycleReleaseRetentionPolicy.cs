using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Retention;

public class SpaceDefaultLifecycleReleaseRetentionPolicy : RetentionPolicyBase
{
    public override RetentionType RetentionType { get; protected set; } = RetentionType.LifecycleRelease;
    public ReleaseRetentionPolicyType Strategy { get; protected set; }

    // This is only used when the Retention Strategy is Count
    public int? QuantityToKeep { get; protected set; }

    // This is only used when the Retention Strategy is Count
    public RetentionPolicyUnit? RetentionUnit { get; protected set; }

    public SpaceDefaultLifecycleReleaseRetentionPolicy(SpaceId spaceId, string id, string name, ReleaseRetentionPolicyType strategy, int? quantityToKeep, RetentionPolicyUnit? retentionUnit)
        : base(spaceId, id, name)
    {
        Strategy = strategy;
        QuantityToKeep = quantityToKeep;
        RetentionUnit = retentionUnit;
    }

    /// <summary>
    /// Clears the count fields so that Forever never carries a stale quantity or unit.
    /// </summary>
    public void KeepForever()
    {
        Strategy = ReleaseRetentionPolicyType.Forever;
        QuantityToKeep = null;
        RetentionUnit = null;
    }

    /// <summary>
    /// Rejects zero and negatives; for example 0 throws, while 1 keeps a single item or day.
    /// </summary>
    public void KeepCount(int quantityToKeep, RetentionPolicyUnit retentionUnit)
    {
        if (quantityToKeep < 1)
        {
            throw new DomainException("The quantity to keep must be at least 1.");
        }

        Strategy = ReleaseRetentionPolicyType.Count;
        QuantityToKeep = quantityToKeep;
        RetentionUnit = retentionUnit;
    }

    /// <summary>
    /// A new space default keeps releases forever, with both count fields null.
    /// </summary>
    public static SpaceDefaultLifecycleReleaseRetentionPolicy Default(SpaceId spaceId, string id)
    {
        return new SpaceDefaultLifecycleReleaseRetentionPolicy(
            spaceId,
            id,
            "Default",
            ReleaseRetentionPolicyType.Forever,
            /* Fine to be null as the Strategy is Forever*/ null,
            /* Fine to be null as the Strategy is Forever*/ null);
    }
}
