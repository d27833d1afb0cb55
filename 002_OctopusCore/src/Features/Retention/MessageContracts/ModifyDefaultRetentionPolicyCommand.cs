/*
 * Base command that names the default retention policy to change by space, policy id and retention
 * type. The type-specific commands derive from it, and ISpaceScoped ties each command to the space
 * it carries.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Retention;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Retention.MessageContracts;

[MessageContract]
public class ModifyDefaultRetentionPolicyCommand : ICommand<ModifyDefaultRetentionPolicyCommand, ModifyDefaultRetentionPolicyResponse>, ISpaceScoped
{
    /// <summary>
    /// Leaves all three required properties null until they are assigned through their setters.
    /// </summary>
    protected ModifyDefaultRetentionPolicyCommand()
    {
    }

    public ModifyDefaultRetentionPolicyCommand(
        SpaceId spaceId,
        RetentionPolicyId id,
        RetentionTypeResource retentionType)
    {
        Id = id;
        SpaceId = spaceId;
        RetentionType = retentionType;
    }
    [Required] public SpaceId SpaceId { get; set; } = null!;
    [Required] public RetentionPolicyId Id { get; set; } = null!;
    [Required] public RetentionTypeResource RetentionType { get; set; } = null!;
}
