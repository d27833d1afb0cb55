/*
 * Holds the message pair for clearing a report's logo. The command carries only the report id,
 * with no space id, and the response is empty. `ModifyInsightsReportLogoCommandHandler` sends it
 * through the mediator when no files are uploaded.
 */
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using CalvaDor.MessageContracts;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;

[MessageContract]
public class ClearInsightsReportLogoCommand : ICommand<ClearInsightsReportLogoCommand, ClearInsightsReportLogoResponse>
{
    public ClearInsightsReportLogoCommand(InsightsReportId reportId)
    {
        ReportId = reportId;
    }

    protected ClearInsightsReportLogoCommand()
    {
    }

    [Required]
    public InsightsReportId ReportId { get; set; }
}

[MessageContract]
public class ClearInsightsReportLogoResponse
{
    public ClearInsightsReportLogoResponse()
    {
    }
}
