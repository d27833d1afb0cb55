/*
 * Command to change a space's default machine package cache retention policy, answered with the
 * base ModifyDefaultRetentionPolicyResponse. It adds a strategy and two optional quantity/unit
 * pairs, one for packages and one for versions. Unlike the lifecycle commands, its constructor
 * does not check the retention type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Retention;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Retention.MessageContracts;

[MessageContract]
public class ModifyDefaultMachinePackageCacheCommand :
    ModifyDefaultRetentionPolicyCommand,
    ICommand<ModifyDefaultMachinePackageCacheCommand, ModifyDefaultRetentionPolicyResponse>
{
    protected ModifyDefaultMachinePackageCacheCommand()
    {
    }

    public ModifyDefaultMachinePackageCacheCommand(
        SpaceId spaceId,
        RetentionPolicyId id,
        RetentionTypeResource retentionType,
        DefaultMachinePackageCacheRetentionStrategy strategy) : base(spaceId, id, retentionType)
    {
        Strategy = strategy;
    }

    [Required] public DefaultMachinePackageCacheRetentionStrategy Strategy { get; set; } = null!;

    /// <summary>
    /// Packages and versions each have their own quantity and unit; all four stay null unless
    /// assigned.
    /// </summary>
    [Optional] public int? QuantityOfPackagesToKeep { get; set; }
    [Optional] public DefaultMachinePackageCacheRetentionUnit? PackageUnit { get; set; }

    [Optional] public int? QuantityOfVersionsToKeep { get; set; }
    [Optional] public DefaultMachinePackageCacheRetentionUnit? VersionUnit { get; set; }
}
