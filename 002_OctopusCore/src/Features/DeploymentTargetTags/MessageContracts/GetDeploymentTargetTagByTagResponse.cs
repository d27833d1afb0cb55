/*
 * Returned when a tag lookup succeeds, holding the stored tag identifier and its space; a missing
 * tag raises EntityNotFoundException instead of producing this.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentTargetTags.MessageContracts;

[MessageContract]
public class GetDeploymentTargetTagByTagResponse
{
    public GetDeploymentTargetTagByTagResponse(DeploymentTargetTagId tag, SpaceId spaceId)
    {
        Tag = tag;
        SpaceId = spaceId;
    }

    /// <summary>
    /// The protected constructor leaves both properties null.
    /// </summary>
    protected GetDeploymentTargetTagByTagResponse()
    {
    }

    [Required]
    public DeploymentTargetTagId Tag { get; set; } = null!;

    [Required]
    public SpaceId SpaceId { get; set; } = null!;
}
