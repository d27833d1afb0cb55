/*
 * Returns the metrics series for one insights report from the mediator, with the request bound
 * through the composite binder.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Insights
{
    public class GetInsightsMetricsSeriesForReportController(IMediator mediator) : SpaceScopedApiController
    {
        /// <summary>
        /// The bare and /v1 paths are two routes to the same action, so they cannot differ in
        /// behaviour or response type.
        /// </summary>
        [HttpGet("insights/reports/{reportId}/metrics")]
        [HttpGet("insights/reports/{reportId}/metrics/v1")]
        public async Task<GetInsightsMetricsSeriesForReportResponse> GetInsightsMetricsSeriesForReport([FromComposite] GetInsightsMetricsSeriesForReportRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
