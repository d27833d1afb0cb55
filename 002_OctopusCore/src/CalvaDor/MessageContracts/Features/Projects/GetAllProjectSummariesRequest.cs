using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Lists a short summary of every project in the space, sorted by name.
/// </summary>
[MessageContract]
public class GetAllProjectSummariesRequest : IRequest<GetAllProjectSummariesRequest, GetAllProjectSummariesResponse>, ISpaceScoped
{
    protected GetAllProjectSummariesRequest()
    {
    }

    public GetAllProjectSummariesRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    /// <summary>
    /// The projects asked for; the API accepts them comma-separated.
    /// </summary>
    [Optional]
    public ProjectId[] Ids { get; set; } = [];
}
