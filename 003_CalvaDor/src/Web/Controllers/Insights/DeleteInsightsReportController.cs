/*
 * Exposes deletion of an insights report, identified by the id route segment, by sending
 * DeleteInsightsReportCommand through the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Insights
{
    public class DeleteInsightsReportController(IMediator mediator) : SpaceScopedApiController
    {
        [HttpDelete("insights/reports/{id}")]
        public async Task DeleteInsightsReport_Legacy(DeleteInsightsReportCommand command, CancellationToken cancellationToken)
        {
            // The response is awaited but discarded, so this route answers with no body while
            // still waiting for the deletion to finish.
            await mediator.Do<DeleteInsightsReportCommand, DeleteInsightsReportResponse>(command, cancellationToken);
        }

        [HttpDelete("insights/reports/{id}/v1")]
        public async Task<DeleteInsightsReportResponse> DeleteInsightsReport(DeleteInsightsReportCommand command, CancellationToken cancellationToken)
        {
            // The /v1 route returns the mediator's DeleteInsightsReportResponse as the body.
            return await mediator.Do<DeleteInsightsReportCommand, DeleteInsightsReportResponse>(command, cancellationToken);
        }
    }
}
