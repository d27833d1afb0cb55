/*
 * Holds the message pair for storing a single uploaded file as a report's logo.
 * `ModifyInsightsReportLogoCommandHandler` dispatches it with the one file it received. Unlike the
 * upload command, it carries no space id.
 */
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;

[Experimental]
[MessageContract]
public class SetInsightsReportLogoCommand : ICommand<SetInsightsReportLogoCommand, SetInsightsReportLogoResponse>
{
    protected SetInsightsReportLogoCommand()
    {
    }

    public SetInsightsReportLogoCommand(InsightsReportId reportId, FileUploadRequest logo)
    {
        ReportId = reportId;
        Logo = logo;
    }

    [Required]
    public InsightsReportId ReportId { get; set; }

    [Required]
    public FileUploadRequest Logo { get; set; }
}

[Experimental]
[MessageContract]
public class SetInsightsReportLogoResponse
{
    public SetInsightsReportLogoResponse()
    {
    }
}
