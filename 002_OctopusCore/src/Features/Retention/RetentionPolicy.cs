// Missing class of this program (Octopus.Core.Features.Retention), written from its callers: EffectiveRetention and CreateSpaceCommandV1Handler.
using Octopus.Core.Model.Lifecycles;

namespace Octopus.Core.Features.Retention;

/// <summary>
/// An effective retention period: either keep forever, or keep QuantityToKeep of Unit.
/// </summary>
public class RetentionPolicy
{
    public RetentionPolicy(int quantityToKeep, RetentionPolicyUnit unit)
    {
        QuantityToKeep = quantityToKeep;
        Unit = unit;
    }

    // Keep-forever counts no days (as RetentionPeriod.Forever does), so no day limit is taken from it.
    RetentionPolicy()
    {
        ShouldKeepForever = true;
        Unit = RetentionPolicyUnit.Items;
    }

    public static RetentionPolicy KeepForever() => new();

    public bool ShouldKeepForever { get; }

    public int QuantityToKeep { get; }

    public RetentionPolicyUnit Unit { get; }
}
