/*
 * Request contract for a saved report's deployment streams, identified by space and report id.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Insights.License;
using Octopus.Core.Features.Insights.License.MessageContracts;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Insights.GetDeployments.MessageContracts
{
    /// <remarks>
    /// The request checks for a valid Octopus Insights license
    /// </remarks>
    /// <seealso cref="GetInsightsLicenseCheckRequest"/>
    [MessageContract]
    public class GetInsightsDeploymentsForReportRequest : IRequest<GetInsightsDeploymentsForReportRequest, GetInsightsDeploymentsForReportResponse>, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// The handler looks this up in the report store, and the report supplies the filters and
        /// the time zone used for the window start.
        /// </summary>
        [Required]
        public InsightsReportId ReportId { get; set; } = null!;
    }
}
