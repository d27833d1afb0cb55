/*
 * Retains deployed files by a count of days or of items. It mirrors the release count policy:
 * quantities under 1 are rejected, and equality is by quantity and unit. The hash mixes Type, unit
 * and quantity, and ToString reads "Last" plus the count and unit word.
 */
using Octopus.Core.Model.Exceptions;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Lifecycles.Retention;

public class CountBasedTentacleRetentionPolicy : TentacleRetentionPolicy
{
    public CountBasedTentacleRetentionPolicy(int quantityToKeep, RetentionPolicyUnit unit) : base()
    {
        // Zero or negative quantities throw DomainException, so a constructed instance always
        // holds at least 1.
        if (quantityToKeep < 1)
        {
            throw new DomainException("Please provide a quantity greater than 0.");
        }

        Unit = unit;
        QuantityToKeep = quantityToKeep;
    }

    public RetentionPolicyUnit Unit { get; init; }
    public int QuantityToKeep { get; init; }

    public override bool Equals(TentacleRetentionPolicy? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (other is CountBasedTentacleRetentionPolicy otherCountBasedTentaclePolicy)
        {
            // Only another count-based tentacle policy can be equal; Default and Forever kinds
            // return false here.
            return QuantityToKeep == otherCountBasedTentaclePolicy.QuantityToKeep && Unit.Equals(otherCountBasedTentaclePolicy.Unit);
        }

        return false;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The exact runtime type must match; the cast then resolves to the typed Equals overload.
        if (obj.GetType() != GetType()) return false;

        return Equals((CountBasedTentacleRetentionPolicy)obj);
    }

    /// <summary>
    /// Matches Equals: two equal policies share Type, unit and quantity, so they hash the same.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Type, (int)Unit, QuantityToKeep);

    public override string ToString() => $"Last {QuantityToKeep} {GetUnitText()}";

    /// <summary>
    /// Days gives "day" pluralised by the quantity; every other unit gives "item".
    /// </summary>
    private string GetUnitText()
    {
        if (Unit == RetentionPolicyUnit.Days)
        {
            return "day".Plural(QuantityToKeep);
        }

        return "item".Plural(QuantityToKeep);
    }

    public override TentacleRetentionPolicyType Type => TentacleRetentionPolicyType.Count;

    /// <summary>
    /// Rebuilt through the constructor, which repeats the quantity check.
    /// </summary>
    public override CountBasedTentacleRetentionPolicy DeepClone() => new(QuantityToKeep, Unit);
}
