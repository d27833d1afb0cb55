/*
 * Holds the filters and the optional paging for listing a space's tenants. It mirrors
 * GetAllTenantsRequest and adds a cloned-from filter, plus the Skip and Take values that the
 * pagination interface expects.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Lists a page of the tenants of a space that match the filters given, ordered by name.
/// </summary>
[MessageContract]
public class GetTenantsRequest : IRequest<GetTenantsRequest, GetTenantsResponse>, ISpaceScoped, IOptionalPaginationRequest
{
    protected GetTenantsRequest()
    {
    }

    public GetTenantsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    /// <summary>
    /// Starts as an empty array rather than null, and the other filters start as null.
    /// </summary>
    [Optional]
    public TenantId[] Ids { get; set; } = Array.Empty<TenantId>();

    [Optional]
    public ProjectId? ProjectId { get; set; }

    [Optional]
    public string? PartialName { get; set; }

    [Optional]
    public string[]? Tags { get; set; }

    [Optional]
    public bool? IsDisabled { get; set; }

    [Optional]
    public TenantId? ClonedFromTenantId { get; set; }

    /// <summary>
    /// Skip and Take are nullable, so either may be left out. Their own attributes describe and
    /// validate the values that are given.
    /// </summary>
    [PaginationSkipDescription]
    [PaginationSkipValidator]
    [Optional]
    public int? Skip { get; set; }

    [PaginationTakeDescription]
    [PaginationTakeValidator]
    [Optional]
    public int? Take { get; set; }
}
