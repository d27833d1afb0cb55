/*
 * Request for the versions of a process template, found by slug within a space, with a flag saying
 * whether pre-release versions should be included.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetSharedProcessTemplateVersionsBySlugBffRequest : IRequest<GetSharedProcessTemplateVersionsBySlugBffRequest, GetSharedProcessTemplateVersionsBySlugBffResponse>
{
    protected GetSharedProcessTemplateVersionsBySlugBffRequest()
    {
    }

    public GetSharedProcessTemplateVersionsBySlugBffRequest(SpaceId spaceId, string processTemplateSlug, bool? includePreRelease)
    {
        SpaceId = spaceId;
        ProcessTemplateSlug = processTemplateSlug;
        // A null argument becomes false, so constructed requests never carry null. A deserialized
        // request can still leave the property null because it is optional and nullable.
        IncludePreRelease = includePreRelease ?? false;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    [Required]
    public string ProcessTemplateSlug { get; set; }

    [Optional]
    public bool? IncludePreRelease { get; set; }
}
