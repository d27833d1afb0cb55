/*
 * Request shape for the event search. Every filter is optional. Each list defaults to an empty
 * array, so the handler can call ToList on it without null checks. The handler passes these lists
 * into the shared events query. It always includes internal events and applies no Regarding
 * filter. Skip and Take select the page, and a missing value falls back to the handler's defaults.
 * Tenants are typed identifiers, while the other filters are plain strings.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Events.Bff.MessageContracts;

[MessageContract]
public class SearchEventsBffRequest : IRequest<SearchEventsBffRequest, SearchEventsBffResponse>, IOptionalPaginationRequest
{
    [Optional]
    public IReadOnlyCollection<string> RegardingAny { get; set; } = Array.Empty<string>();

    [Optional]
    public IReadOnlyCollection<string> Users { get; set; } = Array.Empty<string>();

    [Optional]
    public IReadOnlyCollection<string> Projects { get; set; } = Array.Empty<string>();

    [Optional]
    public IReadOnlyCollection<string> ProjectGroups { get; set; } = Array.Empty<string>();

    [Optional]
    public IReadOnlyCollection<string> Environments { get; set; } = Array.Empty<string>();

    [Optional]
    public IReadOnlyCollection<string> EventGroups { get; set; } = Array.Empty<string>();

    [Optional]
    public IReadOnlyCollection<string> EventCategories { get; set; } = Array.Empty<string>();

    [Optional]
    public IReadOnlyCollection<TenantId> Tenants { get; set; } = Array.Empty<TenantId>();

    [Optional]
    public IReadOnlyCollection<string> Tags { get; set; } = Array.Empty<string>();

    [Optional]
    public IReadOnlyCollection<string> DocumentTypes { get; set; } = Array.Empty<string>();

    [Optional]
    public IReadOnlyCollection<string> EventAgents { get; set; } = Array.Empty<string>();

    /// <summary>
    /// A missing value makes the handler start at 0.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional]
    public int? Skip { get; set; }

    /// <summary>
    /// A missing value makes the handler take 30 events.
    /// </summary>
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional]
    public int? Take { get; set; }

    [Optional]
    public SpaceId? SpaceId { get; set; }

    /// <summary>
    /// From and To bound the event time range passed to the events query.
    /// </summary>
    [Optional]
    public DateTimeOffset? From { get; set; }

    [Optional]
    public DateTimeOffset? To { get; set; }
}
