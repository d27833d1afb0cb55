/*
 * Builds dashboard item lists for a space. Whole-space views come from DashboardFactory for the
 * injected space partition: one keeps only items marked IsCurrent, the other is optionally
 * narrowed to one project and regrouped by DashboardRegrouper. The per-release path queries
 * Deployment joined to ServerTask directly in the caller's transaction. It then fills each item's
 * Version from the supplied releases and tags each item by its recency rank within the project.
 * Every result is wrapped in the private UnrestrictedDashboardItems, which only holds the list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Nevermore;
using Nevermore.Mapping;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Dashboard
{
    public class Dashboard : IDashboard
    {
        /// <summary>
        /// Read-only holder that exposes a result list through IUnrestrictedDashboardItems; it
        /// keeps the reference it is given rather than building a new list.
        /// </summary>
        class UnrestrictedDashboardItems : IUnrestrictedDashboardItems
        {
            public UnrestrictedDashboardItems(IReadOnlyList<DashboardItem> results)
            {
                UnrestrictedItems = results;
            }

            public IReadOnlyList<DashboardItem> UnrestrictedItems { get; }
        }

        readonly DashboardFactory factory;
        readonly ISpecificSpacePartition spacePartition;

        public Dashboard(DashboardFactory factory, ISpecificSpacePartition spacePartition)
        {
            this.factory = factory;
            this.spacePartition = spacePartition;
        }

        public IUnrestrictedDashboardItems GetAllDeploymentsForReleases(IRelationalTransaction transaction, Project project, IReadOnlyList<Release> releases)
        {
            return GetAllDeploymentsForReleasesInternal(transaction, project, releases);
        }

        public IUnrestrictedDashboardItems GetAdditionallyGroupedByRelease()
        {
          // Takes every item the factory returns for this space, keeps those with IsCurrent set,
          // applies no regrouping, and materializes them into an array.
          return new UnrestrictedDashboardItems(factory.Get(spacePartition).Where(i => i.IsCurrent).ToArray());
        }

        public IUnrestrictedDashboardItems Get(bool includePreviousSuccessful, Project project = null)
        {
            var dashboardItems = factory.Get(spacePartition);

            // A null project keeps all of the space's items; otherwise items are matched by exact
            // ProjectId equality.
            if (project != null)
                dashboardItems = dashboardItems.Where(f => f.ProjectId == project.Id);

            // includePreviousSuccessful is passed unchanged to the regrouper, which decides what
            // extra items to keep.
            return new UnrestrictedDashboardItems(DashboardRegrouper
                .RegroupByEnvironmentProjectAndTenant(dashboardItems, includePreviousSuccessful).ToArray());
        }

        static IUnrestrictedDashboardItems GetAllDeploymentsForReleasesInternal(IRelationalTransaction transaction, Project project, IReadOnlyList<Release> releases)
        {
            // With no releases there is no query at all, and this return comes before the project
            // check, so project is never examined.
            if (!releases.Any())
                return new UnrestrictedDashboardItems(new DashboardItem[0]);

            // Ids are compared ignoring case, and a single release from another project fails the
            // whole call before any query runs.
            if (releases.Any(r => !r.ProjectId.Equals(project.Id, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("All releases must be from the supplied project");

            // Each batch produced here runs as its own query, which keeps the IN list of one
            // command bounded; rows from all batches are appended to one list.
            var releaseIdBatches = releases.Select(r => r.Id).BatchWithBlockSize(2000);

            var results = new List<DashboardItem>();

            foreach (var releaseIdBatch in releaseIdBatches)
            {
                // The INNER JOIN drops any deployment whose TaskId has no ServerTask row.
                transaction.ExecuteReader(@"SELECT 
							Deployment.Id as Id,
							Deployment.Created as Created,
							Deployment.ProjectId as ProjectId,
							Deployment.EnvironmentId as EnvironmentId,
							Deployment.ReleaseId as ReleaseId,
							Deployment.ChannelId as ChannelId,
							Deployment.TaskId as TaskId,
							Deployment.TenantId as TenantId,
							ServerTask.[State] as [State],
							ServerTask.HasPendingInterruptions as HasPendingInterruptions,
							ServerTask.HasWarningsOrErrors as HasWarningsOrErrors,
							ServerTask.ErrorMessage as ErrorMessage,
							ServerTask.QueueTime as QueueTime,
							ServerTask.StartTime as StartTime,
							ServerTask.CompletedTime as CompletedTime
						FROM Deployment
							INNER JOIN ServerTask ON ServerTask.Id = Deployment.TaskId
						WHERE 
							Deployment.ReleaseId in @releaseIds", new CommandParameterValues { { "releaseIds", releaseIdBatch } },
                    reader =>
                    {
                        while (reader.Read())
                        {
                            // Created and QueueTime are cast directly and so expect non-null
                            // values, while StartTime and CompletedTime go through
                            // AmazingConverter to nullable DateTimeOffset.
                            results.Add(new DashboardItem
                            {
                                Id = reader["Id"] as string,
                                Created = (DateTimeOffset) reader["Created"],
                                ProjectId = reader["ProjectId"] as string,
                                EnvironmentId = reader["EnvironmentId"] as string,
                                ReleaseId = reader["ReleaseId"] as string,
                                ChannelId = reader["ChannelId"] as string,
                                TaskId = reader["TaskId"] as string,
                                TenantId = reader["TenantId"] as string,
                                State = (TaskState) AmazingConverter.Convert(reader["State"], typeof(TaskState)),
                                HasPendingInterruptions = (bool) AmazingConverter.Convert(reader["HasPendingInterruptions"], typeof(bool)),
                                HasWarningsOrErrors = (bool) AmazingConverter.Convert(reader["HasWarningsOrErrors"], typeof(bool)),
                                ErrorMessage = reader["ErrorMessage"] as string,
                                QueueTime = (DateTimeOffset) reader["QueueTime"],
                                StartTime = (DateTimeOffset?) AmazingConverter.Convert(reader["StartTime"], typeof(DateTimeOffset?)),
                                CompletedTime = (DateTimeOffset?) AmazingConverter.Convert(reader["CompletedTime"], typeof(DateTimeOffset?))
                            });
                        }
                    });
            }

            // ToDictionary throws if two supplied releases share an Id, and the lookup below
            // expects each row's ReleaseId to be one of these keys.
            var releasesLookup = releases.ToDictionary(r => r.Id, r => r);
            // The ranking covers every deployment of the project, not just those belonging to the
            // supplied releases.
            var currentAndPrevious = GetCurrentAndPreviousDeployments(transaction, project);

            foreach (var dashboardItem in results)
            {
                dashboardItem.Version = releasesLookup[dashboardItem.ReleaseId].Version;
                // A deployment ranked first gets "C" and one ranked second gets "P". Anything
                // outside the top two, and so absent from the dictionary, gets "A".
                dashboardItem.CurrentOrPrevious = currentAndPrevious.TryGetValue(dashboardItem.Id, out var c) ? c : "A";
            }

            return new UnrestrictedDashboardItems(results);
        }

        static Dictionary<string, string> GetCurrentAndPreviousDeployments(IRelationalTransaction transaction, Project project)
        {
            // With DiscreteChannelRelease set, each channel forms its own partition, so the newest
            // deployment in every channel also ranks first.
            var rankBy = project.DiscreteChannelRelease ? "EnvironmentId, TenantId, ChannelId" : "EnvironmentId, TenantId";

            // Within each partition ROW_NUMBER orders by Created descending. For three deployments
            // to one environment and tenant created at 09:00, 10:00 and 11:00, the 11:00 one gets
            // rank 1, the 10:00 one gets rank 2, and the 09:00 one is removed by [Rank] <= 2.
            var query = @"SELECT
                                Id,
                                [Rank]
                            FROM (
                                SELECT 
                                    Id,
                                    ProjectId,
                                    ROW_NUMBER() OVER (PARTITION BY " + rankBy + @" ORDER BY Created DESC) as [Rank]
                                FROM
                                    Deployment
                                WHERE 
                                    ProjectId = @projectId
                            ) s
                            WHERE [Rank] <= 2";

            var results = new Dictionary<string, string>();
            transaction.ExecuteReader(query, new CommandParameterValues { { "projectId", project.Id } },
                reader =>
                {
                    while (reader.Read())
                    {
                        var id = (string) reader["Id"];
                        // ROW_NUMBER yields bigint, hence the cast to long; rank 1 maps to "C",
                        // and rank 2, the only other rank returned, maps to "P".
                        var value = (long) reader["Rank"] == 1 ? "C" : "P";
                        // Assigning through the indexer means a repeated Id overwrites its entry
                        // instead of throwing.
                        results[id] = value;
                    }
                }
            );

            return results;
        }
    }
}
