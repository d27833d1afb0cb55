/*
 * Carries a list of report resources together with a separate `TotalCount`.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Insights.Reports.MessageContracts;

[Experimental]
[MessageContract]
public class GetInsightsReportsResponse
{
    public GetInsightsReportsResponse(IReadOnlyList<InsightsReportResource> reports, int totalCount)
    {
        Reports = reports;
        TotalCount = totalCount;
    }

    protected GetInsightsReportsResponse()
    {
    }

    [Required]
    public IReadOnlyList<InsightsReportResource> Reports { get; set; }

    /// <summary>
    /// Carried separately from `Reports`, so it need not equal `Reports.Count` when only a page of
    /// reports is returned.
    /// </summary>
    [Required]
    public int TotalCount { get; set; }
}
