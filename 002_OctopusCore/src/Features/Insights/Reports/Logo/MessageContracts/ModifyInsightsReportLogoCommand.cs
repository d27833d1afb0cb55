/*
 * Holds the space-scoped upload command for a report's logo, with its empty response. The handler
 * chooses the action from the number of files: none clears the logo, one sets it and more are
 * rejected.
 */
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;

[Experimental]
[MessageContract]
public class ModifyInsightsReportLogoCommand : ICommand<ModifyInsightsReportLogoCommand, ModifyInsightsReportLogoResponse>, ISpaceScoped
{
    /// <summary>
    /// Defaults to an empty list, so a command built without files has a count of 0 and clears the
    /// logo.
    /// </summary>
    [Optional]
    public IList<FileUploadRequest> Files { get; set; } = new List<FileUploadRequest>();

    protected ModifyInsightsReportLogoCommand()
    {
    }

    public ModifyInsightsReportLogoCommand(SpaceId spaceId, InsightsReportId reportId)
    {
        ReportId = reportId;
        SpaceId = spaceId;
    }

    [Required]
    public InsightsReportId ReportId { get; set; }

    [Required]
    public SpaceId SpaceId { get; set; }
}

[Experimental]
[MessageContract]
public class ModifyInsightsReportLogoResponse
{
    public ModifyInsightsReportLogoResponse()
    {
    }
}
