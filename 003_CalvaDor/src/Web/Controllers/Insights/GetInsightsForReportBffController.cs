/*
 * Returns the insights view for one report, identified by the reportId route segment, straight
 * from the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Bff.Report.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Insights
{
    /// <summary>
    /// IgnoreApi hides this controller from the API explorer and from documentation built from it.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GetInsightsForReportBffController(IMediator mediator) : SpaceScopedBffController
    {
        [HttpGet("insights/reports/{reportId}")]
        public async Task<GetInsightsForReportBffResponse> GetInsightsForReportBff(GetInsightsForReportBffRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
    }
}
