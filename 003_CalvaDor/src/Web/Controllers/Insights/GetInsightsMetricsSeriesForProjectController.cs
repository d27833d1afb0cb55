/*
 * Returns the metrics series for one project by passing the request to the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Insights
{
    public class GetInsightsMetricsSeriesForProjectController(IMediator mediator) : SpaceScopedApiController
    {
        /// <summary>
        /// Both routes map to this one action, so the bare path and the /v1 path return the same
        /// response; unlike the report metrics action, the request here is bound without
        /// [FromComposite].
        /// </summary>
        [HttpGet("projects/{projectId}/insights/metrics")]
        [HttpGet("projects/{projectId}/insights/metrics/v1")]
        public async Task<GetInsightsMetricsSeriesForProjectResponse> GetInsightsMetricsSeriesForProject(GetInsightsMetricsSeriesForProjectRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
