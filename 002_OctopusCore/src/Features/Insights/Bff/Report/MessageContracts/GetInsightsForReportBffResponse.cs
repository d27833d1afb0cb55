/*
 * Response message for a report's insights. It carries the chart series, a flag saying whether
 * they were cut short, and four metric summaries. The handler builds all of these from a single
 * data pond. Every property is marked Required.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Insights.Bff.Report.DeploymentFrequency;
using Octopus.Core.Features.Insights.Bff.Report.FailureRate;
using Octopus.Core.Features.Insights.Bff.Report.LeadTime;
using Octopus.Core.Features.Insights.Bff.Report.MeanTimeToRecovery;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.Bff.Report.MessageContracts;

[ExperimentalAttribute]
[MessageContract]
public class GetInsightsForReportBffResponse(
    IReadOnlyList<InsightsDataSeriesResource> series,
    bool seriesWereTruncated,
    GetInsightsForReportBffResponseDeploymentFrequency deploymentFrequency,
    GetInsightsForReportBffResponseLeadTime leadTime,
    GetInsightsForReportBffResponseChangeFailureRate changeFailureRate,
    GetInsightsForReportBffResponseMeanTimeToRecovery meanTimeToRecovery)
{
    public const int DefaultListLength = 10;

    /// <summary>
    /// Caps how many series are returned. The handler sorts by name and keeps only this many.
    /// </summary>
    public const int MaxNumberOfSeries = 10;

    [Required]
    public IReadOnlyList<InsightsDataSeriesResource> Series { get; set; } = series;

    [Required]
    public bool SeriesWereTruncated { get; set; } = seriesWereTruncated;

    [Required]
    public GetInsightsForReportBffResponseDeploymentFrequency DeploymentFrequency { get; set; } = deploymentFrequency;

    [Required]
    public GetInsightsForReportBffResponseLeadTime LeadTime { get; set; } = leadTime;

    [Required]
    public GetInsightsForReportBffResponseChangeFailureRate ChangeFailureRate { get; set; } = changeFailureRate;

    [Required]
    public GetInsightsForReportBffResponseMeanTimeToRecovery MeanTimeToRecovery { get; set; } = meanTimeToRecovery;
}
