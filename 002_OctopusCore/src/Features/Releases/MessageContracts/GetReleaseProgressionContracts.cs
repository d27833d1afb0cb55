/*
 * Message contracts for fetching, within one space, the lifecycle progression of a release,
 * answered with a single LifecycleProgressionResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.MessageContracts;

[MessageContract]
public class GetReleaseProgressionRequest : IRequest<GetReleaseProgressionRequest, GetReleaseProgressionResponse>, ISpaceScoped
{
    /// <summary>
    ///     Retrieving the release progression for a given release Id
    /// </summary>
    public GetReleaseProgressionRequest(SpaceId spaceId, ReleaseId releaseId)
    {
        SpaceId = spaceId;
        ReleaseId = releaseId;
    }

    /// <summary>
    /// Leaves SpaceId and ReleaseId at their null! defaults until assigned.
    /// </summary>
    protected GetReleaseProgressionRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;
}

[MessageContract]
public class GetReleaseProgressionResponse
{
    /// <summary>
    /// The only public way to build the response; the protected constructor leaves
    /// ReleaseProgression at null!.
    /// </summary>
    public GetReleaseProgressionResponse(LifecycleProgressionResource releaseProgression)
    {
        ReleaseProgression = releaseProgression;
    }

    protected GetReleaseProgressionResponse()
    {
    }

    [Required]
    public LifecycleProgressionResource ReleaseProgression { get; set; } = null!;
}
