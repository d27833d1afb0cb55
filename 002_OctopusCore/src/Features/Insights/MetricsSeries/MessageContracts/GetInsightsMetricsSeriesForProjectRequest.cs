/*
 * Message contract asking for insights metric series for one project, channel and environment in a
 * space. The four ids are required. The time range, granularity and time zone are optional and
 * fall back to the last quarter, weekly intervals and UTC. A tenant id and tenant filter can
 * narrow the data further.
 */
using System.ComponentModel.DataAnnotations;
using NodaTime;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.MetricsSeries.MessageContracts
{
    [ExperimentalAttribute]
    [MessageContract()]
    public class GetInsightsMetricsSeriesForProjectRequest : IRequest<GetInsightsMetricsSeriesForProjectRequest, GetInsightsMetricsSeriesForProjectResponse>, ISpaceScoped
    {
        /// <summary>
        /// The duration of time that you would like insights data for.
        /// It always ends at Now.
        /// </summary>
        [Optional]
        public InsightsTimeRange TimeRange { get; set; } = InsightsTimeRange.LastQuarter;

        /// <summary>
        /// The size of individual intervals data will be returned in.
        /// </summary>
        [Optional]
        public InsightsGranularity Granularity { get; set; } = InsightsGranularity.Weekly;

        /// <summary>
        /// Unlike the report request, this request lets the caller choose the time zone, and when
        /// none is given interval boundaries are taken in UTC.
        /// </summary>
        [Optional]
        public DateTimeZone TimeZone { get; set; } = DateTimeZone.Utc;

        /// <summary>
        /// This leaves the required ids at their default values, so anything built through it must
        /// set them itself.
        /// </summary>
        protected GetInsightsMetricsSeriesForProjectRequest()
        {
        }

        /// <summary>
        /// Only the required ids are set here, so the optional properties keep their initializer
        /// defaults unless they are assigned afterwards.
        /// </summary>
        public GetInsightsMetricsSeriesForProjectRequest(
            SpaceId spaceId,
            ProjectId projectId,
            ChannelId channelId,
            DeploymentEnvironmentId environmentId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            ChannelId = channelId;
            EnvironmentId = environmentId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        public ChannelId ChannelId { get; set; }

        [Required]
        public DeploymentEnvironmentId EnvironmentId { get; set; }

        /// <summary>
        /// Nullable, so leaving it out means no single tenant is chosen.
        /// </summary>
        [Optional]
        public TenantId? TenantId { get; set; }

        [Optional]
        public InsightsTenantFilter TenantFilter { get; set; }
    }
}
