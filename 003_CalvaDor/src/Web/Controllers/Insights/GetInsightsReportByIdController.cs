/*
 * Fetches an Insights report by id through the mediator and exposes it on two routes. The legacy
 * route returns only the report. The /v1 route returns the whole response object.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Insights;

public class GetInsightsReportByIdController : SpaceScopedApiController
{
    readonly IMediator mediator;
    
    public GetInsightsReportByIdController(IMediator mediator)
    {
        this.mediator = mediator;
    }
    
    [HttpGet("insights/reports/{id}")]
    public async Task<InsightsReportResource?> GetInsightsReportById_Legacy(GetInsightsReportByIdRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetInsightsReportByIdRequest, GetInsightsReportByIdResponse>(request, cancellationToken);
        return response.Report;
    }
    
    /// <summary>
    /// Returns the full response envelope unchanged, not just the report.
    /// </summary>
    [HttpGet("insights/reports/{id}/v1")]
    public async Task<GetInsightsReportByIdResponse> GetInsightsReportById(GetInsightsReportByIdRequest request, CancellationToken cancellationToken)
        => await mediator.Request<GetInsightsReportByIdRequest, GetInsightsReportByIdResponse>(request, cancellationToken);
}
