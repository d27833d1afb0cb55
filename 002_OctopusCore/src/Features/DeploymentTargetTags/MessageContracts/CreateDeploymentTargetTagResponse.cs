/*
 * Returned after a tag is created, echoing the tag as a DeploymentTargetTagId together with its
 * space.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentTargetTags.MessageContracts;

[MessageContract]
public class CreateDeploymentTargetTagResponse
{
    public CreateDeploymentTargetTagResponse(DeploymentTargetTagId tag, SpaceId spaceId)
    {
        Tag = tag;
        SpaceId = spaceId;
    }

    /// <summary>
    /// The protected constructor leaves both required properties null until they are assigned.
    /// </summary>
    protected CreateDeploymentTargetTagResponse()
    {
    }

    [Required]
    public DeploymentTargetTagId Tag { get; set; } = null!;

    [Required]
    public SpaceId SpaceId { get; set; } = null!;
}
