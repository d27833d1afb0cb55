/*
 * Command to change a space's default lifecycle release retention policy, answered with
 * ModifyDefaultLifecycleReleaseRetentionPolicyResponse. It adds a period strategy, an optional
 * quantity and an optional unit to the shared space, id and type fields. The public constructor
 * rejects any retention type other than LifecycleRelease. LifecycleReleaseRetentionUnit supplies
 * the accepted units as case-insensitive string values.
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
public class ModifyDefaultLifecycleReleaseRetentionPolicyCommand :
    ModifyDefaultRetentionPolicyCommand,
    ICommand<ModifyDefaultLifecycleReleaseRetentionPolicyCommand,
        ModifyDefaultLifecycleReleaseRetentionPolicyResponse>
{
    protected ModifyDefaultLifecycleReleaseRetentionPolicyCommand()
    {
    }

    public ModifyDefaultLifecycleReleaseRetentionPolicyCommand(
        SpaceId spaceId,
        RetentionPolicyId id,
        RetentionTypeResource retentionType,
        RetentionPeriodStrategy strategy) : base(spaceId, id, retentionType)
    {
        // The base constructor has already stored the type, but the throw stops the object from
        // being returned. For example, passing LifecycleTentacle throws a DomainException that
        // names both types.
        if (retentionType != RetentionTypeResource.LifecycleRelease)
        {
            throw new DomainException($"Expected RetentionType to be {RetentionTypeResource.LifecycleRelease}, but got {retentionType}.");
        }
        Strategy = strategy;
    }

    [Required] public RetentionPeriodStrategy Strategy { get; set; } = null!;
    
    /// <summary>
    /// Both stay null unless set after construction; the constructor takes only the strategy.
    /// </summary>
    [Optional] public int? QuantityToKeep { get; set; }
    [Optional] public LifecycleReleaseRetentionUnit? Unit { get; set; }
}

public class LifecycleReleaseRetentionUnit : CaseInsensitiveStringTinyType
{
    public LifecycleReleaseRetentionUnit(string value) : base(value)
    {
    }

    /// <summary>
    /// Each value holds its own member name, so Items wraps the string "Items" and matches "items"
    /// case-insensitively.
    /// </summary>
    public static LifecycleReleaseRetentionUnit Items = new(nameof(Items));
    public static LifecycleReleaseRetentionUnit Days = new(nameof(Days));
}
