/*
 * Serves deployment insights for one report, either as the mediator response or as a CSV download
 * built the same way as the project export, reusing FlattenedDeploymentStreamForCsv and its class
 * map so both files share one row layout.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.GetDeployments.MessageContracts;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Binders;
using CalvaDor.Web.Swagger;
using Octopus.Time;

namespace CalvaDor.Web.Controllers.Insights
{
    public class GetInsightsDeploymentsForReportController(IMediator mediator) : SpaceScopedApiController
    {
        [HttpGet("insights/reports/{reportId}/deployments")]
        public async Task<GetInsightsDeploymentsForReportResponse> GetInsightsDeploymentsForReport([FromComposite] GetInsightsDeploymentsForReportRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }

        [OpenApiResponseFile(typeof(CsvFileResult), 200, "Success", "string", "text/csv", "application/json")]
        [HttpGet("insights/reports/{reportId}/deployments/csv")]
        public async Task<CsvFileResult> GetCsv([FromComposite] GetInsightsDeploymentsForReportRequest request, [FromServices] IClock clock, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // Each deployment becomes one row carrying its stream, so streams without deployments
            // contribute no rows to the file.
            var items = response.Streams
                .SelectMany(s => s.Deployments, (stream, deployment) =>
                    new FlattenedDeploymentStreamForCsv(stream, deployment));

            // The file name starts with the escaped report name rather than a project name,
            // followed by _deployments_ and the UTC timestamp taken from the injected clock.
            return new CsvFileResult(items, $"{FileNameEscaper.Escape(response.ReportName)}_deployments_{clock.GetUtcTime().DateTime:yyyy_MM_dd__HH_mm_ss}.csv");
        }
    }
}
