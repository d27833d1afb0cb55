using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Spaces;

/// <summary>
/// Lists a page of the spaces, ordered by name, optionally only those with the ids given or whose
/// name contains the text given.
/// </summary>
[MessageContract]
public class GetSpacesRequest : IRequest<GetSpacesRequest, GetSpacesResponse>, ISystemScoped, IOptionalPaginationRequest
{
    [Optional]
    public SpaceId[] Ids { get; set; } = Array.Empty<SpaceId>();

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

[MessageContract]
public class GetSpacesResponse
{
    public GetSpacesResponse(ResourceCollection<SpaceResource> resources)
    {
        Resources = resources;
    }

    [Required]
    public ResourceCollection<SpaceResource> Resources { get; set; }
}
