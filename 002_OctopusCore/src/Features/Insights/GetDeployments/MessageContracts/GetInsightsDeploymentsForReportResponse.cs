/*
 * Response for a report's deployment streams: the report's name plus the streams built by the
 * report handler, each carrying ids and display names.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Insights.GetDeployments.MessageContracts
{
    [MessageContract]
    public class GetInsightsDeploymentsForReportResponse
    {
        protected GetInsightsDeploymentsForReportResponse()
        {
            // For serialization
        }

        public GetInsightsDeploymentsForReportResponse(string reportName, IReadOnlyList<InsightsDeploymentsForXResponseDeploymentStream> streams)
        {
            ReportName = reportName;
            Streams = streams;
        }

        /// <summary>
        /// Initialised with null! so the non-nullable property compiles before the public
        /// constructor or a serializer sets it.
        /// </summary>
        [Required]
        public string ReportName { get; set; } = null!;

        [Required]
        public IReadOnlyList<InsightsDeploymentsForXResponseDeploymentStream> Streams { get; set; } = null!;
    }
}
