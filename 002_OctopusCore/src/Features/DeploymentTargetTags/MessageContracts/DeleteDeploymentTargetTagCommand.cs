/*
 * Asks for one tag, identified by its DeploymentTargetTagId, to be deleted from the given space;
 * the delete handler matches both values against stored tags.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentTargetTags.MessageContracts;

[MessageContract]
public class DeleteDeploymentTargetTagCommand : ICommand<DeleteDeploymentTargetTagCommand, DeleteDeploymentTargetTagResponse>, ISpaceScoped
{
    protected DeleteDeploymentTargetTagCommand()
    {
    }

    /// <summary>
    /// Takes the space first and then the tag, the reverse of the create command's constructor
    /// order.
    /// </summary>
    public DeleteDeploymentTargetTagCommand(SpaceId spaceId, DeploymentTargetTagId tag)
    {
        SpaceId = spaceId;
        Tag = tag;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public DeploymentTargetTagId Tag { get; set; } = null!;
}
