/*
 * Holds the message pair for editing an insights report. The command carries the whole report: its
 * name, its filters by project group, project, channel, tenant and tenant tag, the tenant mode,
 * the environment groups and a NodaTime time zone. The response returns the resulting report
 * resource. Every value except `Description` is passed through the constructor and marked
 * required.
 */
using NodaTime;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Features.Insights.Reports.MessageContracts;

[Experimental]
[MessageContract]
public class ModifyInsightsReportCommand : ICommand<ModifyInsightsReportCommand, ModifyInsightsReportResponse>, ISpaceScoped
{
    public ModifyInsightsReportCommand(
        SpaceId spaceId,
        InsightsReportId id,
        string name,
        ReferenceCollection<ProjectGroupId> projectGroupIds,
        ReferenceCollection<ProjectId> projectIds,
        ReferenceCollection<ChannelId> channelIds,
        ReferenceCollection<TenantId> tenantIds,
        ReferenceCollection<TagCanonicalName> tenantTags,
        InsightsReportTenantMode tenantMode,
        IReadOnlyList<InsightsEnvironmentGroupResource> environmentGroups,
        DateTimeZone timeZone)
    {
        SpaceId = spaceId;
        Id = id;
        Name = name;
        ProjectGroupIds = projectGroupIds;
        ProjectIds = projectIds;
        ChannelIds = channelIds;
        TenantIds = tenantIds;
        TenantTags = tenantTags;
        TenantMode = tenantMode;
        EnvironmentGroups = environmentGroups;
        TimeZone = timeZone;
    }

    protected ModifyInsightsReportCommand()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public InsightsReportId Id { get; set; }

    /// <summary>
    /// `MaxLength(200)` accepts names of up to and including 200 characters.
    /// </summary>
    [Required(ErrorMessage = "Insights Reports must have a name.")]
    [MaxLength(200, ErrorMessage = "Name must be less than 200 characters.")]
    public string Name { get; set; }

    /// <summary>
    /// `Description` is not a constructor argument, so callers set it through the property. A null
    /// value is allowed.
    /// </summary>
    [Optional]
    public string? Description { get; set; }

    /// <summary>
    /// `Required` on a collection only rejects null. An empty collection passes validation, so each
    /// filter list may be empty but must be present.
    /// </summary>
    [Required]
    public ReferenceCollection<ProjectGroupId> ProjectGroupIds { get; set; }

    [Required]
    public ReferenceCollection<ProjectId> ProjectIds { get; set; }

    [Required]
    public ReferenceCollection<ChannelId> ChannelIds { get; set; }

    [Required]
    public ReferenceCollection<TenantId> TenantIds { get; set; }

    [Required]
    public ReferenceCollection<TagCanonicalName> TenantTags { get; set; }

    /// <summary>
    /// `TenantMode` is an enum, so `Required` cannot reject a missing value; an unset mode arrives
    /// as the enum's default.
    /// </summary>
    [Required]
    public InsightsReportTenantMode TenantMode { get; set; }

    /// <summary>
    /// The groups are checked against their own `Name` rules only where the validator walks into
    /// nested objects. `Required` here checks only that the list is not null.
    /// </summary>
    [Required]
    public IReadOnlyList<InsightsEnvironmentGroupResource> EnvironmentGroups { get; set; }

    [Required]
    public DateTimeZone TimeZone { get; set; }
}

[Experimental]
[MessageContract]
public class ModifyInsightsReportResponse
{
    /// <summary>
    /// Returns the report as a resource after the change.
    /// </summary>
    public ModifyInsightsReportResponse(InsightsReportResource report)
    {
        Report = report;
    }

    protected ModifyInsightsReportResponse()
    {
    }

    [Required]
    public InsightsReportResource Report { get; set; }
}
