/*
 * Describes a named insights report within a space. It holds id collections of project groups,
 * projects, channels and tenants, plus tenant tags and a tenant mode. It also holds environment
 * groups, a NodaTime time zone and optional icon settings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using NodaTime;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Resources;

public class InsightsReportResource : Resource<InsightsReportId>, INamedResource, IHaveSpaceResource
{
    /// <summary>
    /// The [Required] and [Optional] markers show which members callers must supply. The "=
    /// default!" initializers only silence nullability warnings, so these members stay null until
    /// they are assigned.
    /// </summary>
    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public string Name { get; set; } = default!;

    [Optional]
    public string? Description { get; set; }

    [Required]
    public ReferenceCollection<ProjectGroupId> ProjectGroupIds { get; set; } = default!;

    [Required]
    public ReferenceCollection<ProjectId> ProjectIds { get; set; } = default!;

    [Required]
    public ReferenceCollection<ChannelId> ChannelIds { get; set; } = default!;

    [Required]
    public ReferenceCollection<TenantId> TenantIds { get; set; } = default!;

    /// <summary>
    /// Tags are referenced by canonical name rather than by id.
    /// </summary>
    [Required]
    public ReferenceCollection<TagCanonicalName> TenantTags { get; set; } = default!;

    [Required]
    public InsightsReportTenantMode TenantMode { get; set; } = default!;

    [Required]
    public IReadOnlyList<InsightsEnvironmentGroupResource> EnvironmentGroups { get; set; } = default!;

    /// <summary>
    /// A NodaTime DateTimeZone rather than an offset, so daylight-saving rules are kept with the
    /// report.
    /// </summary>
    [Required]
    public DateTimeZone TimeZone { get; set; } = default!;

    [Optional]
    public string? IconId { get; set; }

    [Optional]
    public string? IconColor { get; set; }
}
