/*
 * Builds a per-project chart of deployment counts per week for the last 90 days. It reads a
 * comma-separated projectIds query value and loads matching deployments created after the cutoff.
 * It then groups them by project and by a "year:month:week-of-month" key, and builds the ordered
 * list of every week key in the window. Each project with at least one deployment gets one series
 * with a count for every week, using zero where it had none.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using System.Collections.Generic;
using System.Linq;
using Nevermore;

namespace CalvaDor.Web.Api.Actions
{
    public class DeploymentsByProjectReportResponder : CustomActionResponder<DeploymentsByProjectReportResponder>
    {
        private static readonly OctopusJsonRegistration<IEnumerable<ReportDeploymentCountOverTimeResource>> resultRegistration  = RegisterReturnedResponse<IEnumerable<ReportDeploymentCountOverTimeResource>>();
        /// <summary>
        /// Returned when the projectIds parameter is absent.
        /// </summary>
        private static readonly BadRequestRegistration projectIdMissingRegistration = RegisterBadRequest("A projectIds query string parameter is required.");

        private readonly IRelationalTransaction transaction;

        public DeploymentsByProjectReportResponder(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // A missing projectIds value returns the registered bad request before any query runs.
            if (!Request.Query["projectIds"].HasValue)
                return projectIdMissingRegistration.Response();

            // Splitting "Projects-1,Projects-2" gives two ids; empty entries from stray commas are
            // kept as ids.
            var projectIds = ((string)Request.Query["projectIds"]).Split(',');
            // The same cutoff is used by the SQL filter and by the week list below, so both cover
            // one window.
            var earliestDate = DateTimeOffset.UtcNow.AddDays(-90);

            // Only the filtering runs in SQL; after ToList the week keys and grouping are computed
            // in memory. Projects with no deployments in the window produce no group and so no
            // result.
            var deploymentsByProject = transaction.Query<Deployment>()
                    .Where("[ProjectId] IN @projectIds")
                    .Where("[Created] > @earliestDate")
                    .Parameter("projectIds", projectIds)
                    .Parameter("earliestDate", earliestDate)
                    .ToList()
                    .Select(
                        deployment =>
                            new
                            {
                                deployment.ProjectId,
                                Week =
                                    $"{deployment.Created.Year}:{deployment.Created.Month}:{deployment.Created.DateTime.GetWeekOfMonth()}"
                            })
                    .GroupBy(deployment => new {deployment.ProjectId, deployment.Week})
                    .GroupBy(projectWeekly => projectWeekly.Key.ProjectId)
                    .Select(project => new
                    {
                        ProjectId = project.Key,
                        DeploymentsByWeek = project.ToDictionary(g => g.Key.Week, g => g.Count())
                    });

            var allWeeks = new List<string>();
            var weeksThatHaveBeenAdded = new HashSet<string>();

            // Stepping one day at a time records each week key once, in the order first seen. A
            // week that crosses a month boundary gives two keys, because the month is part of the
            // key.
            for (var date = earliestDate; date < DateTimeOffset.UtcNow; date = date.AddDays(1))
            {
                var week = $"{date.Year}:{date.Month}:{date.DateTime.GetWeekOfMonth()}";
                if (!weeksThatHaveBeenAdded.Contains(week))
                {
                    weeksThatHaveBeenAdded.Add(week);
                    allWeeks.Add(week);
                }
            }

            var results = deploymentsByProject.Select(project => new ReportDeploymentCountOverTimeResource
            {
                Id = "deployments-to-" + project.ProjectId,
                ProjectId = project.ProjectId,
                ReportData = new NumericReportData
                {
                    Labels = allWeeks.ToArray(),
                    Series = new []
                    {
                        new NumericReportSeries
                        {
                            // Data matches Labels by index, and each week missing from
                            // DeploymentsByWeek becomes 0.
                            Label = "Deployments",
                            Data = allWeeks.Select(week => project.DeploymentsByWeek.ContainsKey(week) ? project.DeploymentsByWeek[week] : 0d).ToArray()
                        },
                    }
                }
            });

            // ToArray runs the lazy projection once before serialising.
            return resultRegistration.ReturnOctopusJson(this, results.ToArray());
        }
    }
}
