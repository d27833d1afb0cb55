/*
 * Lists Insights reports for a space on the legacy route. It asks the mediator for one page of
 * reports, then wraps them in a paginated collection whose links are built from the space's
 * GetMany route.
 */
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Insights;

public class GetInsightsReportsController : SpaceScopedApiController
{
    readonly IMediator mediator;
    
    public GetInsightsReportsController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("insights/reports")]
    public async Task<ResourceCollection<InsightsReportResource>> GetInsightsReports_Legacy(GetInsightsReportsRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetInsightsReportsRequest, GetInsightsReportsResponse>(request, cancellationToken);
        // Skip and take are read from the request, so the collection reports the same page bounds
        // that were requested.
        var (skip, take) = request.GetPaginationValues();
        
        // The mediator's TotalCount, not the page size, is passed as the total for the collection.
        return response.Reports.ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).InsightsReports.GetMany, skip, take, response.TotalCount, request);
    }
}
