/*
 * Command to change a space's default lifecycle tentacle retention policy, answered with
 * ModifyDefaultLifecycleTentacleRetentionPolicyResponse. It adds a period strategy, an optional
 * quantity and an optional unit to the shared space, id and type fields. The public constructor
 * throws unless the retention type is LifecycleTentacle. LifecycleTentacleRetentionUnit gives the
 * accepted units as case-insensitive strings.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Retention;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Retention.MessageContracts;

[MessageContract]
public class ModifyDefaultLifecycleTentacleRetentionPolicyCommand :
    ModifyDefaultRetentionPolicyCommand,
    ICommand<ModifyDefaultLifecycleTentacleRetentionPolicyCommand, 
        ModifyDefaultLifecycleTentacleRetentionPolicyResponse>
{
    protected ModifyDefaultLifecycleTentacleRetentionPolicyCommand()
    {
    }

    public ModifyDefaultLifecycleTentacleRetentionPolicyCommand(
        SpaceId spaceId,
        RetentionPolicyId id,
        RetentionTypeResource retentionType,
        RetentionPeriodStrategy strategy) : base(spaceId, id, retentionType)
    {
        // The check runs after the base constructor has stored the type. For example, passing
        // LifecycleRelease throws a DomainException naming the expected and the actual type.
        if (retentionType != RetentionTypeResource.LifecycleTentacle)
        {
            throw new DomainException($"Expected RetentionType to be {RetentionTypeResource.LifecycleTentacle}, but got {retentionType}.");
        }
        Strategy = strategy;
    }

    [Required] public RetentionPeriodStrategy Strategy { get; set; } = null!;
    
    /// <summary>
    /// Both are optional and null unless assigned after construction.
    /// </summary>
    [Optional] public int? QuantityToKeep { get; set; }
    [Optional] public LifecycleTentacleRetentionUnit? Unit { get; set; }
}

public class LifecycleTentacleRetentionUnit : CaseInsensitiveStringTinyType
{
    public LifecycleTentacleRetentionUnit(string value) : base(value)
    {
    }

    /// <summary>
    /// Value equals the member name, so Days wraps "Days".
    /// </summary>
    public static LifecycleTentacleRetentionUnit Items = new(nameof(Items));
    public static LifecycleTentacleRetentionUnit Days = new(nameof(Days));
}
