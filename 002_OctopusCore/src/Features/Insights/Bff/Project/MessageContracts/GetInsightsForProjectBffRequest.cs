/*
 * Describes a project insights query identified by space, project, channel and environment, with
 * optional time range, granularity, time zone and tenant selection. The public constructor fills
 * the four identifiers, and the optional values fall back to their initializers when a caller
 * leaves them out.
 */
using System.ComponentModel.DataAnnotations;
using NodaTime;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Bff.Project.MessageContracts;

[MessageContract]
[Experimental]
public class GetInsightsForProjectBffRequest : IRequest<GetInsightsForProjectBffRequest, GetInsightsForProjectBffResponse>
{
    /// <summary>
    /// Leaves the required identifiers unset, so they are filled only through the property setters.
    /// </summary>
    protected GetInsightsForProjectBffRequest()
    {
    }

    public GetInsightsForProjectBffRequest(SpaceId spaceId, ProjectId projectId, ChannelId channelId, DeploymentEnvironmentId environmentId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        ChannelId = channelId;
        EnvironmentId = environmentId;
    }

    /// <summary>
    /// When omitted, the query covers the last quarter in weekly buckets, and the handler passes
    /// both values to the interval factory.
    /// </summary>
    [Optional]
    public InsightsTimeRange TimeRange { get; set; } = InsightsTimeRange.LastQuarter;

    [Optional]
    public InsightsGranularity Granularity { get; set; } = InsightsGranularity.Weekly;

    /// <summary>
    /// Defaults to UTC and is handed to the interval factory along with the range and granularity.
    /// </summary>
    [Optional]
    public DateTimeZone TimeZone { get; set; } = DateTimeZone.Utc;

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    [Required]
    public ChannelId ChannelId { get; set; }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; }

    /// <summary>
    /// Nullable, and passed to the pond loader together with the tenant filter rather than
    /// replacing it.
    /// </summary>
    [Optional]
    public TenantId? TenantId { get; set; }

    /// <summary>
    /// Has no initializer, so it keeps its type's default value unless a caller sets it.
    /// </summary>
    [Optional]
    public InsightsTenantFilter TenantFilter { get; set; }
}
