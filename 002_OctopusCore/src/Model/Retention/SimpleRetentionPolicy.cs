/*
 * Defines a base policy whose strategy and unit are string tiny types, plus the RetentionUnit and
 * RetentionStrategy types. Their To methods turn raw strings into the shared static instances
 * after checking them with Ensure.IsOneOf.
 */
using System.Linq;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Retention;

public abstract class SimpleRetentionPolicy : RetentionPolicyBase
{
    protected SimpleRetentionPolicy(SpaceId spaceId, string id, string name) : base(spaceId, id, name)
    {
    }

    /// <summary>
    /// New policies start as Forever, with QuantityToKeep and RetentionUnit left unset.
    /// </summary>
    public RetentionStrategy Strategy { get; protected set; } = RetentionStrategy.Forever;

    // This is only used when the Retention Strategy is Count
    public int? QuantityToKeep { get; protected set; }

    // This is only used when the Retention Strategy is Count
    public RetentionUnit RetentionUnit { get; protected set; }
}

public class RetentionUnit : CaseInsensitiveStringTinyType
{
    protected RetentionUnit(string value) : base(value)
    {
    }

    public static RetentionUnit ToRetentionUnit(string unit)
    {
        Ensure.IsOneOf(unit, new[] { Days.Value, Items.Value }, nameof(RetentionUnit));
        // Only the exact string "Days" returns Days. Any other value that passes the check returns
        // Items.
        return unit == Days.Value ? Days : Items;
    }

    public static readonly RetentionUnit Days = new($"{nameof(Days)}");
    public static readonly RetentionUnit Items = new($"{nameof(Items)}");
}

public class RetentionStrategy : CaseInsensitiveStringTinyType
{
    protected RetentionStrategy(string value) : base(value)
    {
    }

    public static RetentionStrategy ToRetentionStrategy(string strategy)
    {
        // The allowed strings are built from AllValid, so adding a strategy there widens the
        // check. The next line would still map the new strategy to Count until it gets its own
        // branch.
        var validStrategies = AllValid.Select(s => s.Value).ToArray();
        Ensure.IsOneOf(strategy, validStrategies, nameof(RetentionStrategy));
        return strategy == Forever.Value ? Forever : Count;
    }

    public static readonly RetentionStrategy Forever = new($"{nameof(Forever)}");
    public static readonly RetentionStrategy Count = new($"{nameof(Count)}");

    /// <summary>
    /// This must stay below Forever and Count. Static initializers run in text order, so placing it
    /// above them would fill the array with nulls.
    /// </summary>
    public static readonly RetentionStrategy[] AllValid = { Forever, Count };
}
