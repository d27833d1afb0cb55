/*
 * Request message that asks, within one space, for the process template with a given slug and a
 * version mask. It is paired with GetProcessTemplateByVersionMaskBffResponse through its IRequest
 * type arguments.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateByVersionMaskBffRequest : IRequest<GetProcessTemplateByVersionMaskBffRequest, GetProcessTemplateByVersionMaskBffResponse>
{
    public GetProcessTemplateByVersionMaskBffRequest(SpaceId spaceId, string slug, string versionMask)
    {
        SpaceId = spaceId;
        Slug = slug;
        VersionMask = versionMask;
    }

    /// <summary>
    /// Leaves all three required properties unset for serializers to fill.
    /// </summary>
    protected GetProcessTemplateByVersionMaskBffRequest()
    {
        // Nothing to do here
    }
    [Required]
    public SpaceId SpaceId { get; set; }
    [Required]
    public string Slug { get; set; }
    [Required]
    public string VersionMask { get; set; }
}
