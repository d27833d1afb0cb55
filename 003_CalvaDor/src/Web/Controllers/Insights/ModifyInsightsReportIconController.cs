/*
 * Sets an Insights report's logo to an icon by passing the command to the mediator and returning
 * its response. The same action is served at both an unversioned path and a /v1 path.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Reports.Logo.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Insights;

public class ModifyInsightsReportIconController : SpaceScopedApiController
{
    readonly IMediator mediator;
    
    public ModifyInsightsReportIconController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The reportId route segment names the report whose logo becomes an icon.
    /// </summary>
    [HttpPost("insights/reports/{reportId}/logo/icon")]
    [HttpPost("insights/reports/{reportId}/logo/icon/v1")]
    public async Task<ModifyInsightsReportIconResponse> ModifyInsightsReportIcon(ModifyInsightsReportIconCommand command, CancellationToken cancellationToken)
        => await mediator.Do<ModifyInsightsReportIconCommand, ModifyInsightsReportIconResponse>(command, cancellationToken);
}
