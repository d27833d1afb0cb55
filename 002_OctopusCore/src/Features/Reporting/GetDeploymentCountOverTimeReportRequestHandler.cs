/*
 * Builds weekly deployment counts per project for the last 90 days. Handle runs the deprecation
 * check, loads the matching deployments, and groups them by project and by a week label from
 * FormatWeek. It then turns each project's groups into one numeric series aligned with the labels
 * from FormattedWeekLabels. Both helpers must produce the same label format, because the series
 * looks up counts by label string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deprecations.DeploymentCountByWeekEndpointDeprecation;
using Octopus.Core.Features.Reporting.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Time;

namespace Octopus.Core.Features.Reporting
{
    public class GetDeploymentCountOverTimeReportRequestHandler
        : IHandleRequest<GetDeploymentCountOverTimeReportRequest, GetDeploymentCountOverTimeReportResponse>
    {
        private readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentStore;
        private readonly IClock clock;
        private readonly DeploymentCountByWeekEndpointDeprecation deprecation;

        public GetDeploymentCountOverTimeReportRequestHandler(IReadOnlyDocumentStore<Deployment,
            DeploymentId> deploymentStore,
            IClock clock, DeploymentCountByWeekEndpointDeprecation deprecation)
        {
            this.deploymentStore = deploymentStore;
            this.clock = clock;
            this.deprecation = deprecation;
        }

        public async Task<GetDeploymentCountOverTimeReportResponse> Handle(
            GetDeploymentCountOverTimeReportRequest request, CancellationToken cancellationToken)
        {
            // Enforce is awaited before any query, so if it throws, nothing is read from the
            // store.
            await deprecation.Enforce(request, cancellationToken);

            var now = clock.GetUtcTime();
            const int daysBeforeNow = 90;
            var earliestDate = now - TimeSpan.FromDays(daysBeforeNow);

            // Only the project and date filters go to the store; the grouping by FormatWeek then
            // runs in memory on the loaded list. The cut-off is strict, so a deployment created
            // exactly 90 days before now is excluded.
            var data = (await deploymentStore.Query()
                .Where(deployment => request.ProjectIds.Contains(deployment.ProjectId))
                .Where(deployment => deployment.Created > earliestDate)
                .ToListAsync(cancellationToken))
                .Select(deployment => new { deployment.ProjectId, Week = FormatWeek(deployment.Created) })
                .GroupBy(deployment => new { deployment.ProjectId, deployment.Week });

            // Projects are taken from the loaded deployments, so a requested project with no
            // deployments in the window gets no report.
            var projectDeployments = data.GroupBy(projectWeekly => projectWeekly.Key.ProjectId)
                .Select(project => new
                {
                    ProjectId = project.Key,
                    DeploymentByWeek = project.ToDictionary(g => g.Key.Week, g => g.Count())
                });

            var weeks = FormattedWeekLabels(now, daysBeforeNow);

            var reports = projectDeployments.Select(project => new ReportDeploymentCountOverTimeResource
            {
                Id = "deployments-to-" + project.ProjectId,
                ProjectId = project.ProjectId,
                ReportData = new NumericReportData
                {
                    Labels = weeks,
                    Series = new[]
                    {
                        new NumericReportSeries()
                        {
                            Label = "Deployments",
                            Data = weeks.Select(week => (double) project.DeploymentByWeek.GetValueOrDefault(week))
                                .ToArray()
                        }
                    }
                }
            }).ToArray();

            return new GetDeploymentCountOverTimeReportResponse(reports);
        }

        /// <param name="now">Must be a UTC time</param>
        public static string[] FormattedWeekLabels(DateTimeOffset now, int daysBeforeNow)
        {
            // A non-zero offset is rejected because labels are built from the value's own year,
            // month and date.
            if (now.Offset != TimeSpan.Zero)
                throw new ArgumentOutOfRangeException("now", "now must be in UTC");

            // Day offsets run from 1 - daysBeforeNow up to 0; for 90 that is now minus 89 days
            // through now. Distinct keeps each label at its first occurrence, so labels come out
            // oldest first.
            return Enumerable.Range(0, daysBeforeNow)
                .Select(i => FormatWeek(now.AddDays(i + 1 - daysBeforeNow)))
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// The label joins year, month and week of month with colons and no padding, and the week
        /// is taken from date.DateTime, the clock time without its offset.
        /// </summary>
        public static string FormatWeek(DateTimeOffset date) =>
            date.Year + ":" + date.Month + ":" + date.DateTime.GetWeekOfMonth();
    }
}
