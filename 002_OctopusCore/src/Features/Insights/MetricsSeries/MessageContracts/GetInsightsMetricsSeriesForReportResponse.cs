/*
 * Response that carries the named metric series built for a saved report, one entry per series.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Insights.MetricsSeries.MessageContracts
{
    [ExperimentalAttribute]
    [MessageContract()]
    public class GetInsightsMetricsSeriesForReportResponse
    {
        /// <summary>
        /// The list is stored as passed in, without copying.
        /// </summary>
        public GetInsightsMetricsSeriesForReportResponse(IReadOnlyList<InsightsDataSeriesResource> series)
        {
            Series = series;
        }

        protected GetInsightsMetricsSeriesForReportResponse()
        {
        }
        
        [Required]
        public IReadOnlyList<InsightsDataSeriesResource> Series { get; set; }
    }
}
