/*
 * Retains releases by a count of days or of releases. The constructor rejects quantities under 1.
 * Two such policies are equal when quantity and unit match, and the hash combines Type, unit and
 * quantity to stay consistent with that. ToString renders the count with a unit word.
 */
using Octopus.Core.Model.Exceptions;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Lifecycles.Retention;

public class CountBasedReleaseRetentionPolicy : ReleaseRetentionPolicy
{
    public CountBasedReleaseRetentionPolicy(int quantityToKeep, RetentionPolicyUnit unit) : base()
    {
        // A quantity of 0 or any negative value throws DomainException before any property is set.
        if (quantityToKeep < 1)
        {
            throw new DomainException("Please provide a quantity greater than 0.");
        }

        Unit = unit;
        QuantityToKeep = quantityToKeep;
    }

    public RetentionPolicyUnit Unit { get; init; }
    public int QuantityToKeep { get; init; }

    public override bool Equals(ReleaseRetentionPolicy? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (other is CountBasedReleaseRetentionPolicy otherCountBasedReleasePolicy)
        {
            // A policy of another kind is never equal, even if it is also a
            // ReleaseRetentionPolicy.
            return QuantityToKeep == otherCountBasedReleasePolicy.QuantityToKeep && Unit.Equals(otherCountBasedReleasePolicy.Unit);
        }

        return false;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null) return false;
        if (ReferenceEquals(this, obj)) return true;
        // Requires the exact same runtime type before delegating to the typed Equals.
        if (obj.GetType() != GetType()) return false;

        return Equals((ReleaseRetentionPolicy)obj);
    }

    /// <summary>
    /// Unit is cast to int for the combine; Type is included so this hash differs from other kinds.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Type, (int)Unit, QuantityToKeep);

    public override string ToString() => $"Last {QuantityToKeep} {GetUnitText()}";

    /// <summary>
    /// Days gives "day" pluralised by the quantity; any other unit gives "release".
    /// </summary>
    private string GetUnitText()
    {
        if (Unit == RetentionPolicyUnit.Days)
        {
            return "day".Plural(QuantityToKeep);
        }

        return "release".Plural(QuantityToKeep);
    }

    public override ReleaseRetentionPolicyType Type => ReleaseRetentionPolicyType.Count;

    /// <summary>
    /// Goes back through the constructor, so the quantity check runs again on the copy.
    /// </summary>
    public override CountBasedReleaseRetentionPolicy DeepClone() => new(QuantityToKeep, Unit);
}
