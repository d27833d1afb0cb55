using System.ComponentModel;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts;

/// <summary>
/// The web front end's list of hub repository branches; it takes the same optional name filter and
/// paging as GetPlatformHubBranchesRequest.
/// </summary>
[MessageContract]
public class GetPlatformHubBranchesBffRequest : IRequest<GetPlatformHubBranchesBffRequest, GetPlatformHubBranchesBffResponse>, IOptionalPaginationRequest, ISystemScoped
{
    [Optional]
    [Description("A partial or complete name to search on. This will perform a \"contains\" style match against the supplied name or name-fragment")]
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
/// Wraps the page of branches; the controller returns only the page.
/// </summary>
[MessageContract]
public class GetPlatformHubBranchesBffResponse(PaginatedCollection<GitBranchResource> gitBranchItems)
{
    public PaginatedCollection<GitBranchResource> GitBranchItems { get; set; } = gitBranchItems;
}
