using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Lists by name the runbooks of a space, narrowed to the given ids and projects.
/// </summary>
[MessageContract]
public class GetAllRunbooksRequest : IRequest<GetAllRunbooksRequest, GetAllRunbooksResponse>, ISpaceScoped
{
    protected GetAllRunbooksRequest()
    {
    }

    public GetAllRunbooksRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Optional]
    public RunbookId[] Ids { get; set; } = [];

    [Optional]
    public ProjectId[] ProjectIds { get; set; } = [];
}
