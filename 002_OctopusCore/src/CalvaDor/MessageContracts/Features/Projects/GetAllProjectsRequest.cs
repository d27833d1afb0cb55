using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Lists every project of a space, or only those with the ids given, unpaged.
/// </summary>
[MessageContract]
public class GetAllProjectsRequest : IRequest<GetAllProjectsRequest, GetAllProjectsResponse>, ISpaceScoped
{
    protected GetAllProjectsRequest()
    {
    }

    public GetAllProjectsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Optional]
    public ProjectId[] Ids { get; set; } = [];
}
