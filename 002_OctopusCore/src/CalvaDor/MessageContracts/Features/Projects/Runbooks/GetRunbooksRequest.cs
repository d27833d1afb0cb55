using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Lists a page of the runbooks of a space by name, narrowed to the given ids and to names that hold the given text.
/// </summary>
[MessageContract]
public class GetRunbooksRequest : IRequest<GetRunbooksRequest, GetRunbooksResponse>, IOptionalPaginationRequest, ISpaceScoped
{
    protected GetRunbooksRequest()
    {
    }

    public GetRunbooksRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Optional]
    public RunbookId[] Ids { get; set; } = [];

    [Optional]
    public string? PartialName { get; set; }

    [PaginationSkipDescription]
    [PaginationSkipValidator]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeDescription]
    [PaginationTakeValidator]
    [Optional]
    public int? Take { get; set; }
}
