using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Insights.MetricsSeries.MessageContracts
{
    /// <summary>
    /// Requests series for a saved report; the time zone comes from the stored report, not from
    /// this message.
    /// </summary>
    [MessageContract()]
    public class GetInsightsMetricsSeriesForReportRequest : IRequest<GetInsightsMetricsSeriesForReportRequest, GetInsightsMetricsSeriesForReportResponse>, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public InsightsReportId ReportId { get; set; }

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
        /// Required and has no default, unlike time range and granularity.
        /// </summary>
        [Required]
        public InsightsMetricsSplit Split { get; set; }
        
        /// <summary>
        /// Null means no tenant tag set is applied when splitting the series.
        /// </summary>
        [Optional]
        public TagSetId? TenantTagSetId { get; set; }
        
    }
}
