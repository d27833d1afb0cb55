/*
 * Asks for a single tag by name within a space; the tag arrives as a plain string and the handler
 * converts it with ToDeploymentTargetTagId before matching.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.DeploymentTargetTags.MessageContracts;

[MessageContract]
public class GetDeploymentTargetTagByTagRequest : IRequest<GetDeploymentTargetTagByTagRequest, GetDeploymentTargetTagByTagResponse>, ISpaceScoped
{
    public GetDeploymentTargetTagByTagRequest(SpaceId spaceId, string tag)
    {
        SpaceId = spaceId;
        Tag = tag;
    }

    protected GetDeploymentTargetTagByTagRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    /// Required only rejects a missing value; unlike the create command, no length limit applies
    /// here.
    /// </summary>
    [Required]
    public string Tag { get; set; } = null!;
}
