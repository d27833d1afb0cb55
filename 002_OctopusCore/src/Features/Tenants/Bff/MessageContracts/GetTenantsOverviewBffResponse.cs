/*
 * Response for the tenants overview: a total count, an optional filtered count and an array of
 * tenants. Each tenant's tags, its projects and each project's environments are wrapped in
 * SummaryView. SummaryView keeps the whole sequence but shows only the first items up to a limit,
 * together with a count of how many were left out.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tenants.Bff.MessageContracts;

[MessageContract]
[Experimental]
public class GetTenantsOverviewBffResponse
{
    [Required]
    public int TotalTenantCount { get; set; }

    [Optional]
    public int? FilteredTenantCount { get; set; }

    [Required]
    public TenantsOverviewTenant[] Tenants { get; set; } = Array.Empty<TenantsOverviewTenant>();
}

public class TenantsOverviewTenant
{
    public string Name { get; set; } = "";
    public TenantId Id { get; set; }

    public SummaryView<TenantTagSummary> Tags { get; set; } = new();
    public SummaryView<TenantsOverviewProject> Projects { get; set; } = new();
    public bool HasMissingVariables { get; set; }
    public bool IsDisabled { get; set; }
    public string LogoLink { get; set; } = "";
}

public class TenantsOverviewProject
{
    public string Name { get; set; } = "";
    public ProjectId Id { get; set; }

    public SummaryView<string> Environments { get; set; } = new();
    public string LogoLink { get; set; } = "";
}

/// <summary>
/// Without a limit the extent is int.MaxValue, so every item is shown and MoreItems is null.
/// </summary>
public class SummaryView<T>
{
    private readonly int displayExtent;
    private readonly IEnumerable<T> items;

    public SummaryView() : this(Array.Empty<T>())
    {
    }

    public SummaryView(IEnumerable<T> items) : this(items, int.MaxValue)
    {
    }

    /// <summary>
    /// With a limit of 0, Items is empty and MoreItems equals the item count, or null when there
    /// are no items.
    /// </summary>
    public SummaryView(IEnumerable<T> items, int limit)
    {
        this.displayExtent = limit;

        this.items = items;
    }

    /// <summary>
    /// Each read re-enumerates the stored sequence, and MoreItems counts it twice.
    /// </summary>
    public T[] Items => items.Take(displayExtent).ToArray();

    /// <summary>
    /// Example: 7 items with a limit of 5 give 5 Items and a MoreItems of 2; 5 or fewer items give
    /// null rather than 0.
    /// </summary>
    public int? MoreItems => items.Count() <= displayExtent ? null : items.Count() - displayExtent;
}
