/*
 * Message contracts for asking, within one space, for the defects of a release, answered with a
 * ResourceCollection of DefectResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.MessageContracts;

[MessageContract]
public class GetReleaseDefectsRequest : IRequest<GetReleaseDefectsRequest, GetReleaseDefectsResponse>, ISpaceScoped
{
    public GetReleaseDefectsRequest(SpaceId spaceId, ReleaseId releaseId)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
    }

    /// <summary>
    /// Builds the request with no arguments; SpaceId and ReleaseId stay at their null! defaults
    /// until assigned through the public setters, even though both are marked Required.
    /// </summary>
    protected GetReleaseDefectsRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;
}

[MessageContract]
public class GetReleaseDefectsResponse
{
    public GetReleaseDefectsResponse(ResourceCollection<DefectResource> defects)
    {
        Defects = defects;
    }

    protected GetReleaseDefectsResponse()
    {
    }

    [Required]
    public ResourceCollection<DefectResource> Defects { get; set; } = null!;
}
