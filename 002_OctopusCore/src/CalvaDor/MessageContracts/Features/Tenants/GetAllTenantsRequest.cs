/*
 * Holds the filters for listing a space's tenants without paging. The constructor sets only the
 * space id; every filter is an optional property that keeps its default until assigned.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// Lists every tenant of a space that matches the filters given, ordered by name.
/// </summary>
[MessageContract]
public class GetAllTenantsRequest : IRequest<GetAllTenantsRequest, GetAllTenantsResponse>, ISpaceScoped
{
    protected GetAllTenantsRequest()
    {
    }

    public GetAllTenantsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    [Optional]
    public TenantId[] Ids { get; set; } = Array.Empty<TenantId>();

    /// <summary>
    /// The remaining filters stay null unless they are set.
    /// </summary>
    [Optional]
    public ProjectId? ProjectId { get; set; }

    [Optional]
    public string? PartialName { get; set; }

    [Optional]
    public string[]? Tags { get; set; }

    [Optional]
    public bool? IsDisabled { get; set; }
}
