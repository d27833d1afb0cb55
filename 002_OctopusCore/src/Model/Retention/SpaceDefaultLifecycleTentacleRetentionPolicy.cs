/*
 * Holds a space's default Tentacle retention policy, with a strategy and, for Count, a quantity
 * and unit. KeepForever and KeepCount change it as a whole, and the extension method turns the
 * stored fields into a TentacleRetentionPolicy object.
 */
using System;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Retention;

public static class SpaceDefaultLifecycleRetentionPolicyExtensionMethods
{
    /// <summary>
    /// Throws unless the stored fields describe a complete Forever or Count policy.
    /// </summary>
    public static TentacleRetentionPolicy ToTentacleRetentionPolicy(this SpaceDefaultLifecycleTentacleRetentionPolicy policy)
    {
        switch (policy.Strategy)
        {
            case TentacleRetentionPolicyType.Forever:
                return new ForeverTentacleRetentionPolicy();
            case TentacleRetentionPolicyType.Count:
                // The constructor does not validate its arguments, so a loaded Count policy may
                // still lack a quantity or unit. KeepCount always sets both.
                if (policy.QuantityToKeep == null)
                {
                    throw new InvalidOperationException("The default retention policy does not have any quantity to keep");
                }

                if (policy.RetentionUnit == null)
                {
                    throw new InvalidOperationException("The default retention policy does not have any retention unit");
                }

                // For example, Count with 5 and Days becomes a CountBasedTentacleRetentionPolicy
                // of 5 days.
                return new CountBasedTentacleRetentionPolicy(policy.QuantityToKeep.Value, policy.RetentionUnit.Value);
            case TentacleRetentionPolicyType.Default:
                // Only Forever and Count can be converted; a stored Default strategy is rejected.
                throw new InvalidOperationException("The default retention policy cannot be set to default");
            default:
                // Reached for enum values with no named member, such as an out-of-range integer
                // cast to TentacleRetentionPolicyType.
                throw new ArgumentOutOfRangeException($"Could not convert {nameof(TentacleRetentionPolicy)} with strategy {policy.Strategy}");
        }
    }
}

public class SpaceDefaultLifecycleTentacleRetentionPolicy : RetentionPolicyBase
{
    /// <summary>
    /// Stores its arguments as given, without the checks in KeepCount. For example, Count with a
    /// quantity of 0 is accepted here.
    /// </summary>
    public SpaceDefaultLifecycleTentacleRetentionPolicy(
        SpaceId spaceId, 
        string id,
        string name,
        TentacleRetentionPolicyType strategy,
        int? quantityToKeep,
        RetentionPolicyUnit? retentionUnit) : base(spaceId, id, name)
    {
        Strategy = strategy;
        QuantityToKeep = quantityToKeep;
        RetentionUnit = retentionUnit;
    }

    public TentacleRetentionPolicyType Strategy { get; protected set; }

    // This is only used when the Retention Strategy is Count
    public int? QuantityToKeep { get; protected set; }

    // This is only used when the Retention Strategy is Count
    public RetentionPolicyUnit? RetentionUnit { get; protected set; }

    /// <summary>
    /// Clears the quantity and unit so that values from an earlier Count strategy do not stay
    /// behind.
    /// </summary>
    public void KeepForever()
    {
        Strategy = TentacleRetentionPolicyType.Forever;
        QuantityToKeep = null;
        RetentionUnit = null;
    }

    public void KeepCount(int quantityToKeep, RetentionPolicyUnit retentionUnit)
    {
        // A quantity of 0 or -3 throws before any field changes, so the policy keeps its previous
        // settings.
        if (quantityToKeep < 1)
        {
            throw new DomainException("The quantity to keep must be at least 1.");
        }

        Strategy = TentacleRetentionPolicyType.Count;
        QuantityToKeep = quantityToKeep;
        RetentionUnit = retentionUnit;
    }

    /// <summary>
    /// A new space starts with the name "Default" and the Forever strategy, so the quantity and
    /// unit are null.
    /// </summary>
    public static SpaceDefaultLifecycleTentacleRetentionPolicy Default(SpaceId spaceId, string id)
    {
        return new SpaceDefaultLifecycleTentacleRetentionPolicy(
            spaceId,
            id,
            "Default", 
            TentacleRetentionPolicyType.Forever,
            /* Fine to be null as the Strategy is Forever */ null,
            /* Fine to be null as the Strategy is Forever */ null);
    }
}
