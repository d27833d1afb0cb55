/*
 * Command to change a space's default runbook retention policy, answered with the base response.
 * Strategy is a RunbookRetentionStrategy tiny type, while Unit is a plain optional string rather
 * than a RunbookRetentionUnit. The handler in Retention.cs reads Strategy.Value and, for the Count
 * strategy, requires both Unit and QuantityToKeep.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Retention;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Retention.MessageContracts;

[MessageContract]
public class ModifyDefaultRunbookRetentionPolicyCommand :
    ModifyDefaultRetentionPolicyCommand,
    ICommand<ModifyDefaultRunbookRetentionPolicyCommand,
        ModifyDefaultRetentionPolicyResponse>
{
    protected ModifyDefaultRunbookRetentionPolicyCommand()
    {
    }

    public ModifyDefaultRunbookRetentionPolicyCommand(
        SpaceId spaceId,
        RetentionPolicyId id,
        RetentionTypeResource retentionType,
        RunbookRetentionStrategy strategy) : base(spaceId, id, retentionType)
    {
        Strategy = strategy;
    }

    [Required] public RunbookRetentionStrategy Strategy { get; set; } = null!;

    [Optional] public int? QuantityToKeep { get; set; }
    /// <summary>
    /// Raw string; the handler converts it with RetentionUnit.ToRetentionUnit only when the
    /// strategy is Count.
    /// </summary>
    [Optional] public string? Unit { get; set; }
}

/// <summary>
/// With a protected constructor, Forever and Count are the only instances unless a subclass adds
/// more. Comparison is case-insensitive.
/// </summary>
public class RunbookRetentionStrategy : CaseInsensitiveStringTinyType
{
    protected RunbookRetentionStrategy(string value) : base(value)
    {
    }

    public static readonly RunbookRetentionStrategy Forever = new(nameof(Forever));
    public static readonly RunbookRetentionStrategy Count = new(nameof(Count));
}

public class RunbookRetentionUnit : CaseInsensitiveStringTinyType
{
    protected RunbookRetentionUnit(string value) : base(value)
    {
    }

    public static readonly RunbookRetentionUnit Days = new(nameof(Days));
    public static readonly RunbookRetentionUnit Items = new(nameof(Items));
}
