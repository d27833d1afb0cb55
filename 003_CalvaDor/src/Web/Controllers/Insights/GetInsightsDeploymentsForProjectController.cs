/*
 * Serves deployment insights for one project, either as the mediator's response object or as a CSV
 * download. The CSV path runs the same request, flattens each stream's deployments into
 * FlattenedDeploymentStreamForCsv rows and hands them, with a generated file name, to
 * CsvFileResult. The class map fixes column order and header text for those rows, and the report
 * controller reuses the same record.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Insights.GetDeployments.MessageContracts;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Binders;
using CalvaDor.Web.Swagger;
using Octopus.Time;

namespace CalvaDor.Web.Controllers.Insights
{
    public class GetInsightsDeploymentsForProjectController(IMediator mediator) : SpaceScopedApiController
    {
        [HttpGet("projects/{projectId}/insights/deployments")]
        public async Task<GetInsightsDeploymentsForProjectResponse> GetInsightsDeploymentsForProject([FromComposite] GetInsightsDeploymentsForProjectRequest request, CancellationToken cancellationToken)
        {
            return await mediator.Request(request, cancellationToken);
        }
        
        [OpenApiResponseFile(typeof(CsvFileResult), 200, "Success", "string", "text/csv", "application/json")]
        [HttpGet("projects/{projectId}/insights/deployments/csv")]
        public async Task<CsvFileResult> GetCsv([FromComposite] GetInsightsDeploymentsForProjectRequest request, [FromServices] IClock clock, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // SelectMany emits one row per deployment, paired with its stream; for example,
            // streams holding 3 and 0 deployments give 3 rows, and a stream with no deployments
            // adds nothing.
            var items = response.Streams
                .SelectMany(s => s.Deployments, (stream, deployment) =>
                    new FlattenedDeploymentStreamForCsv(stream, deployment));

            // The project name is escaped before use, and the file name then reads
            // name_deployments_ followed by the UTC time as year_month_day__hour_minute_second,
            // with a double underscore between date and time.
            return new CsvFileResult(items, $"{FileNameEscaper.Escape(response.ProjectName)}_deployments_{clock.GetUtcTime().DateTime:yyyy_MM_dd__HH_mm_ss}.csv");
        }
    }

    /// <summary>
    /// One CSV row: a deployment together with the stream it came from, so stream-level columns
    /// such as environment and tenant repeat on every row.
    /// </summary>
    record FlattenedDeploymentStreamForCsv(InsightsDeploymentsForXResponseDeploymentStream Stream,
        InsightsDeploymentsForXResponseDeployment Deployment);

    class FlattenedDeploymentStreamForCsvClassMap : ClassMap<FlattenedDeploymentStreamForCsv>
    {
        public FlattenedDeploymentStreamForCsvClassMap()
        {
            // Index sets each column's zero-based position and Name its header; the 19 columns
            // interleave deployment fields with stream fields, so column order comes from Index,
            // not from the record's shape.
            Map(m => m.Deployment.Id).Index(0).Name("Deployment");
            Map(m => m.Stream.ProjectName).Index(1).Name("Project");
            Map(m => m.Stream.ChannelName).Index(2).Name("Channel");
            Map(m => m.Deployment.ReleaseVersion).Index(3).Name("Release");
            Map(m => m.Stream.EnvironmentName).Index(4).Name("Environment");
            Map(m => m.Stream.TenantName).Index(5).Name("Tenant");
            Map(m => m.Deployment.QueueTime).Index(6).Name("Queued");
            Map(m => m.Deployment.StartTime).Index(7).Name("Started");
            Map(m => m.Deployment.CompletedTime).Index(8).Name("Completed");
            Map(m => m.Deployment.TaskState).Index(9).Name("State");
            Map(m => m.Deployment.HadGuidedFailure).Index(10).Name("Had Guided Failure");
            Map(m => m.Deployment.LeadTime).Index(11).Name("Lead Time");
            Map(m => m.Deployment.LeadTimeCalculatedFromVersion).Index(12).Name("Lead Time Calculated From");
            Map(m => m.Deployment.TimeSincePreviouslySuccessfulDeployment).Index(13).Name("Since Previous Successful");
            Map(m => m.Deployment.PreviousSuccessfulDeploymentId).Index(14).Name("Previous Successful");
            Map(m => m.Deployment.TimeToRecovery).Index(15).Name("Time to Recovery");
            Map(m => m.Deployment.DeploymentsUntilRecovery).Index(16).Name("Deployments Until Recovery");
            Map(m => m.Deployment.RecoveredFromFailedDeploymentId).Index(17).Name("Recovery From");
            Map(m => m.Deployment.RecoveredFromFailedReleaseVersion).Index(18).Name("Recovery From Version");
        }
    }
}
