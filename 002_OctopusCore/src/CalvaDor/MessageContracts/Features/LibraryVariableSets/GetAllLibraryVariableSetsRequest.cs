using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.LibraryVariableSets;

/// <summary>
/// Asks for every shared variable set in a space, optionally only those of one content type or
/// with the ids given; an empty id list does not narrow the result.
/// </summary>
[MessageContract]
public class GetAllLibraryVariableSetsRequest : IRequest<GetAllLibraryVariableSetsRequest, GetAllLibraryVariableSetsResponse>, ISpaceScoped
{
    protected GetAllLibraryVariableSetsRequest()
    {
    }

    public GetAllLibraryVariableSetsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Optional]
    public string? ContentType { get; set; }

    [Optional]
    public IReadOnlyCollection<string> Ids { get; set; } = [];
}
