/*
 * Holds the space-scoped request for a report's logo. It carries a `SpaceId`, through
 * `ISpaceScoped`, and the `ReportId`. The handler uses only `ReportId` to load the report.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;

[Experimental]
[MessageContract]
public class GetInsightsReportLogoRequest : IRequest<GetInsightsReportLogoRequest, GetInsightsReportLogoResponse>, ISpaceScoped
{
    /// <summary>
    /// The space id comes first, ahead of the report id.
    /// </summary>
    public GetInsightsReportLogoRequest(SpaceId spaceId, InsightsReportId reportId)
    {
        ReportId = reportId;
        SpaceId = spaceId;
    }

    protected GetInsightsReportLogoRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public InsightsReportId ReportId { get; set; }
}
