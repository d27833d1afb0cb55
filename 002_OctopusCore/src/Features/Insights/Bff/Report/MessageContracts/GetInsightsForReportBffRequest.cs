/*
 * Request message asking for a report's insights. It identifies the space and report and may also
 * carry a time range, granularity, split and tenant tag set. The handler uses these to shape the
 * intervals and series.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Insights.Bff.Report.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetInsightsForReportBffRequest : IRequest<GetInsightsForReportBffRequest, GetInsightsForReportBffResponse>
{
    /// <summary>
    /// Defaults to the last quarter when omitted.
    /// </summary>
    [Optional]
    public InsightsTimeRange TimeRange { get; set; } = InsightsTimeRange.LastQuarter;

    /// <summary>
    /// Defaults to weekly buckets when omitted.
    /// </summary>
    [Optional]
    public InsightsGranularity Granularity { get; set; } = InsightsGranularity.Weekly;

    /// <summary>
    /// Leaves SpaceId and ReportId null, despite their null-forgiving initialisers, until the
    /// properties are assigned.
    /// </summary>
    protected GetInsightsForReportBffRequest()
    {
    }

    public GetInsightsForReportBffRequest(SpaceId spaceId, InsightsReportId reportId)
    {
        SpaceId = spaceId;
        ReportId = reportId;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public InsightsReportId ReportId { get; set; } = null!;

    /// <summary>
    /// Null means no split; the handler substitutes InsightsMetricsSplit.None.
    /// </summary>
    [Optional]
    public InsightsMetricsSplit? Split { get; set; }

    [Optional]
    public TagSetId? TenantTagSetId { get; set; }
}
