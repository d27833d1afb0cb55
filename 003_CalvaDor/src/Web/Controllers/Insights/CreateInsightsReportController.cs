/*
 * Exposes creation of insights reports over HTTP by sending the bound CreateInsightsReportCommand
 * through the mediator. Both routes run the same command and differ only in what they return to
 * the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Insights
{
    public class CreateInsightsReportController(IMediator mediator) : SpaceScopedApiController
    {
        [HttpPost("insights/reports")]
        public async Task<InsightsReportResource> CreateInsightsReport_Legacy(CreateInsightsReportCommand command, CancellationToken cancellationToken)
        {
            // Unwraps the mediator response and returns only its Report, so this route answers
            // with the resource itself rather than the response envelope.
            return (await mediator.Do<CreateInsightsReportCommand, CreateInsightsReportResponse>(command, cancellationToken)).Report;
        }

        [HttpPost("insights/reports/v1")]
        public async Task<CreateInsightsReportResponse> CreateInsightsReport(CreateInsightsReportCommand command, CancellationToken cancellationToken)
        {
            return await mediator.Do<CreateInsightsReportCommand, CreateInsightsReportResponse>(command, cancellationToken);
        }
    }
}
