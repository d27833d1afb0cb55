/*
 * Updates an Insights report through the mediator with a PUT on two routes. The legacy route
 * returns just the updated report. The /v1 route returns the mediator's whole response.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Insights;

public class ModifyInsightsReportController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public ModifyInsightsReportController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPut("insights/reports/{id}")]
    public async Task<InsightsReportResource?> ModifyInsightsReport_Legacy(ModifyInsightsReportCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyInsightsReportCommand, ModifyInsightsReportResponse>(command, cancellationToken);
        return response.Report;
    }
    
    [HttpPut("insights/reports/{id}/v1")]
    public async Task<ModifyInsightsReportResponse> ModifyInsightsReport(ModifyInsightsReportCommand command, CancellationToken cancellationToken)
        => await mediator.Do<ModifyInsightsReportCommand, ModifyInsightsReportResponse>(command, cancellationToken);
}
