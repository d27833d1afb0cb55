/*
 * Holds the space-scoped message pair for switching a report to a built-in icon with a colour.
 * `ModifyInsightsReportIconCommandHandler` applies it by deleting any uploaded attachment and
 * recording the icon id and colour. The response is empty.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Icons;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;

[MessageContract]
public class ModifyInsightsReportIconCommand : ICommand<ModifyInsightsReportIconCommand, ModifyInsightsReportIconResponse>, ISpaceScoped
{
    protected ModifyInsightsReportIconCommand()
    {
    }

    public ModifyInsightsReportIconCommand(SpaceId spaceId, InsightsReportId reportId, string iconId, string iconColor)
    {
        SpaceId = spaceId;
        ReportId = reportId;
        IconId = iconId;
        IconColor = iconColor;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public InsightsReportId ReportId { get; set; }

    [Required]
    [ValidIconId]
    public string IconId { get; set; }

    /// <summary>
    /// The pattern requires "#" followed by exactly six hex digits, in either case. "#0D80D8" and
    /// "#0d80d8" pass. "#FFF", "0D80D8" and "#0D80D8FF" are rejected.
    /// </summary>
    [Required]
    [RegularExpression(@"^#[0-9a-fA-F]{6}$", ErrorMessage = "Color should be in hex format. Example: '#0D80D8'")]
    public string IconColor { get; set; }
}

[MessageContract]
public class ModifyInsightsReportIconResponse
{
    public ModifyInsightsReportIconResponse()
    {
    }
}
