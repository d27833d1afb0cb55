using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts;

/// <summary>
/// The web front end's list of hub repository tags; it takes the same optional name filter and
/// paging as GetPlatformHubTagsRequest.
/// </summary>
[MessageContract]
public class GetPlatformHubTagsBffRequest : IRequest<GetPlatformHubTagsBffRequest, GetPlatformHubTagsBffResponse>, IOptionalPaginationRequest, ISystemScoped
{
    [Optional]
    public string? SearchByName { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }
}

/// <summary>
/// Wraps the page of tags; the controller returns only the page.
/// </summary>
[MessageContract]
public class GetPlatformHubTagsBffResponse(PaginatedCollection<GitTagResource> gitTagItems)
{
    public PaginatedCollection<GitTagResource> GitTagItems { get; set; } = gitTagItems;
}
