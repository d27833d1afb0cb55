/*
 * Carries a request to create a deployment target tag, giving the tag name as plain text along
 * with the space it belongs to.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentTargetTags.MessageContracts;

[MessageContract]
public class CreateDeploymentTargetTagCommand : ICommand<CreateDeploymentTargetTagCommand, CreateDeploymentTargetTagResponse>, ISpaceScoped
{
    public CreateDeploymentTargetTagCommand(
        string tag,
        SpaceId spaceId)
    {
        Tag = tag;
        SpaceId = spaceId;
    }

    /// <summary>
    /// Leaves both properties null until they are set, despite their non-nullable types.
    /// </summary>
    protected CreateDeploymentTargetTagCommand()
    {
    }

    /// <summary>
    /// Tag is required and must be 1 to 200 characters, so a 201-character name fails the MaxLength
    /// check.
    /// </summary>
    [Required(ErrorMessage = "Deployment Target Tag must have a name.")]
    [MaxLength(200, ErrorMessage = "Tag must be 200 characters or less.")]
    [MinLength(1, ErrorMessage = "Tag must be between 1 and 200 characters.")]
    public string Tag { get; set; } = null!;

    [Required]
    public SpaceId SpaceId { get; set; } = null!;
}
