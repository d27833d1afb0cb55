/*
 * Request for the icon of a process template version, chosen by space, slug and version mask. Its
 * protected constructor sets only the space, leaving Slug and VersionMask null until they are
 * assigned, even though both are marked required.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateVersionIconBffRequest : IRequest<GetProcessTemplateVersionIconBffRequest, GetProcessTemplateVersionIconBffResponse>
{
    public GetProcessTemplateVersionIconBffRequest(SpaceId spaceId, string slug, string versionMask)
    {
        SpaceId = spaceId;
        Slug = slug;
        VersionMask = versionMask;
    }

    protected GetProcessTemplateVersionIconBffRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    [Required]
    public string Slug { get; set; }
    [Required]
    public string VersionMask { get; set; }
}
