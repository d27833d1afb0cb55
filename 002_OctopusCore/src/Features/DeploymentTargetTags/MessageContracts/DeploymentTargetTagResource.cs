/*
 * Read-only view of one tag and its space, built by the list handler for each tag on a page.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentTargetTags.MessageContracts;

public class DeploymentTargetTagResource
{
    public DeploymentTargetTagResource(DeploymentTargetTagId tag, SpaceId spaceId)
    {
        Tag = tag;
        SpaceId = spaceId;
    }

    /// <summary>
    /// Setters are protected, so after construction only a subclass can change these values.
    /// </summary>
    [Required]
    public DeploymentTargetTagId Tag { get; protected set; }

    [Required]
    public SpaceId SpaceId { get; protected set; }
}
