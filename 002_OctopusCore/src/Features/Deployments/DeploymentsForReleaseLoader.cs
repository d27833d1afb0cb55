/*
 * Builds dashboard items for every deployment of a given set of releases, pairing each deployment
 * with its server task, the pending interruption types on that task, and a marker for whether it
 * is the current or previous deployment in its slot. Deployments and tasks are joined through
 * Entity Framework queries. The current/previous marker comes from raw SQL that ranks started
 * deployments by start time per environment, tenant and project, and also per channel for projects
 * with discrete channel releases. Ranking results from both queries merge into one dictionary
 * keyed by deployment id, are copied onto the items, and the items are returned wrapped in
 * UnrestrictedDeploymentsForRelease.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Variables;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Deployments
{
    public class DeploymentsForReleaseLoader : IDeploymentsForReleaseLoader
    {
        /// <summary>
        /// Ranks each started deployment within its environment, tenant, channel and project by
        /// task start time, newest first, and keeps ranks 1 and 2; deployments in one slot started
        /// at 09:00, 10:00 and 11:00 get ranks 3, 2 and 1, so only the 11:00 and 10:00 ones come
        /// back.
        /// </summary>
        private const string CurrentAndPreviousDeploymentsForDiscreteChannelReleaseProjectsQuery = @"SELECT
                                [Id],
                                [Rank]
                           FROM (
                               SELECT
                                   [Deployment].[Id],
                                   [Deployment].[ProjectId],
                                   ROW_NUMBER() OVER (PARTITION BY [Deployment].[EnvironmentId], [Deployment].[TenantId], [Deployment].[ChannelId], [Deployment].[ProjectId] ORDER BY [ServerTask].[StartTime] DESC) as [Rank]
                               FROM [Deployment]
                               INNER JOIN [ServerTask]
                                   ON [Deployment].[TaskId] = [ServerTask].[Id]
                               WHERE [Deployment].[ProjectId] IN @projectIds
                                   AND [ServerTask].[StartTime] IS NOT NULL -- Exclude tasks that have not yet started as we're only interested in current/previous deployments
                           ) s
                           WHERE [Rank] <= 2";

        /// <summary>
        /// Same ranking without ChannelId in the partition, so current and previous are decided
        /// across all channels together: a newer deployment on any channel pushes an older one on
        /// another channel down to previous or out of the result.
        /// </summary>
        private const string CurrentAndPreviousDeploymentsForNonDiscreteChannelReleaseProjectsQuery = @"SELECT
                                [Id],
                                [Rank]
                           FROM (
                               SELECT
                                   [Deployment].[Id],
                                   [Deployment].[ProjectId],
                                   ROW_NUMBER() OVER (PARTITION BY [Deployment].[EnvironmentId], [Deployment].[TenantId], [Deployment].[ProjectId] ORDER BY [ServerTask].[StartTime] DESC) as [Rank]
                               FROM [Deployment]
                               INNER JOIN [ServerTask]
                                   ON [Deployment].[TaskId] = [ServerTask].[Id]
                               WHERE [Deployment].[ProjectId] IN @projectIds
                                   AND [ServerTask].[StartTime] IS NOT NULL -- Exclude tasks that have not yet started as we're only interested in current/previous deployments
                           ) s
                           WHERE [Rank] <= 2";
        
        /// <summary>
        /// Single-project overload: throws ArgumentException if any release belongs to another
        /// project, then delegates with a release-id-to-version map; ToDictionary throws if the
        /// same release id appears twice.
        /// </summary>
        public async Task<UnrestrictedDeploymentsForRelease> Get(IOctopusQueryExecutor queryExecutor,
            Model.Projects.Project project,
            IReadOnlyList<Model.Projects.Release> releases,
            CancellationToken cancellationToken)
        {
            if (releases.Any(r => r.ProjectId != project.Id.ToProjectId()))
                throw new ArgumentException("All releases must be from the supplied project");
            
            return await Get(queryExecutor,
                new List<Project> { project },
                releases.ToDictionary(r => r.Id, r => r.Version),
                cancellationToken);
        }

        /// <summary>
        /// The map's keys choose which deployments are loaded and its values supply each item's
        /// Version; projects drives only the current/previous ranking, so deployments of projects
        /// missing from it get no marker.
        /// </summary>
        public async Task<UnrestrictedDeploymentsForRelease> Get(IOctopusQueryExecutor queryExecutor,
            IReadOnlyList<Model.Projects.Project> projects,
            Dictionary<ReleaseId, string> releaseVersionsById,
            CancellationToken cancellationToken)
        {
            var releaseIds = releaseVersionsById.Keys.ToArray();

            // Left as an unexecuted query; it is enumerated twice below, once for the interruption
            // join and once to build the items, so it reaches the database each time.
            var deploymentTasks = queryExecutor.DbContext.Set<ServerTask>()
                .AsNoTracking()
                .Join(queryExecutor.DbContext.Set<Model.Projects.Deployment>(),
                st => st.Id,
                deployment => deployment.TaskId,
                (st, deployment) => new DeploymentAndServerTask
                {
                    Deployment = deployment,
                    ServerTask = st
                })
                .Where(dt => releaseIds.Contains(dt.Deployment.ReleaseId));

            // Look for any pending interruptions against the deployment task
            var pendingInterruptionTypeByTaskId = (await deploymentTasks.Select(dt => dt.ServerTask)
                    .Join(queryExecutor.DbContext.Set<Interruption>().Where(i => i.Status == InterruptionStatus.Pending),
                        st => st.Id,
                        pending => pending.TaskId,
                        (st, pending) => new { pending.TaskId, pending.Type })
                    .ToListAsync(cancellationToken))
                .GroupBy(x => x.TaskId)
                .ToDictionary(grp => grp.Key, grp => grp.Select(x => x.Type).ToList());

            // AsEnumerable moves evaluation into memory so the version and interruption lookups
            // run in C#; the version lookup cannot miss because the query already filtered on
            // those release ids, and tasks with no pending interruption get an empty list rather
            // than null.
            var dashboardItems = deploymentTasks
                .AsEnumerable()
                .Select(x => new
                {
                    ServerTask = x.ServerTask,
                    Deployment = x.Deployment,
                    DashboardItem = new Core.Model.Dashboards.DashboardItem
                        {
                            Id = x.Deployment.Id,
                            TaskId = x.ServerTask.Id,
                            State = x.ServerTask.State,
                            CompletedTime = x.ServerTask.CompletedTime,
                            StartTime = x.ServerTask.StartTime,
                            QueueTime = x.ServerTask.QueueTime,
                            Created = x.Deployment.Created,
                            ProjectId = x.Deployment.ProjectId,
                            EnvironmentId = x.Deployment.EnvironmentId,
                            TenantId = x.Deployment.TenantId,
                            ReleaseId = x.Deployment.ReleaseId,
                            ChannelId = x.Deployment.ChannelId,
                            SpaceId = x.Deployment.SpaceId,
                            HasWarningsOrErrors = x.ServerTask.HasWarningsOrErrors,
                            ErrorMessage = x.ServerTask.ErrorMessage,
                            Version = releaseVersionsById[x.Deployment.ReleaseId],
                            PendingInterruptionTypes = pendingInterruptionTypeByTaskId.TryGetValue(x.ServerTask.Id, out var pendingInterruptionTypes) ? pendingInterruptionTypes : new()
                        },
                })
                .ToList();

            // Runs after the items are materialised; an item whose id is in the ranking gets "C"
            // or "P", and the rest (never started, ranked below second, or from projects not
            // passed in) keep null.
            var currentAndPreviousDeploymentsById = GetCurrentAndPreviousDeployments(queryExecutor, projects);
            
            foreach (var dashboardItem in dashboardItems)
            {
                dashboardItem.DashboardItem.CurrentOrPrevious =
                    currentAndPreviousDeploymentsById.TryGetValue(dashboardItem.DashboardItem.Id, out var releaseStatus)
                        ? releaseStatus
                        : null;
            }

            return new UnrestrictedDeploymentsForRelease(dashboardItems.Select(x => x.DashboardItem).ToList());
        }
        
        /// <summary>
        /// Collects results from both ranking passes into one dictionary; the passes cover disjoint
        /// project sets, and the indexer assignment overwrites rather than throws if an id did
        /// repeat.
        /// </summary>
        private static Dictionary<DeploymentId, string> GetCurrentAndPreviousDeployments(
            IOctopusQueryExecutor queryExecutor,
            IReadOnlyList<Project> projects)
        {
            var results = new Dictionary<DeploymentId, string>();
            static void Read(IDataReader reader, Dictionary<DeploymentId, string> allResults)
            {
                while (reader.Read())
                {
                    var deploymentId = ((string)reader["Id"]).ToDeploymentId();
                    // Rank 1, the newest started deployment in its partition, maps to "C" for
                    // current and rank 2 to "P" for previous; ROW_NUMBER returns a 64-bit value in
                    // SQL Server, hence the long cast.
                    var releaseStatus = (long)reader["Rank"] == 1
                        ? "C"
                        : "P";
                    allResults[deploymentId] = releaseStatus;
                }
            }
            
            // Both passes write into the same results dictionary through the closures.
            ReadDiscreteProjectReleases(queryExecutor, projects, parameter => Read(parameter, results));
            ReadNonDiscreteProjectReleases(queryExecutor, projects, parameter => Read(parameter, results));
            return results;
        }
        
        private static void ReadDiscreteProjectReleases(IOctopusQueryExecutor queryExecutor, IReadOnlyList<Project> projects, System.Action<IDataReader> read)
        {
            var discreteChannelReleaseProjects = projects.Where(p => p.DiscreteChannelRelease)
                .Select(p => p.Id).ToArray();
            // Sends project ids in blocks from BatchWithBlockSize(2000), one query per block,
            // which keeps each IN list bounded.
            foreach (var projectIds in discreteChannelReleaseProjects.BatchWithBlockSize(2000))
            {
                var parameters = new CommandParameterValues
                {
                    { "projectIds", projectIds }
                };
                queryExecutor.DbContext.Database.ExecuteReader(CurrentAndPreviousDeploymentsForDiscreteChannelReleaseProjectsQuery, parameters, read);
            }
        }
        
        private static void ReadNonDiscreteProjectReleases(IOctopusQueryExecutor queryExecutor, IReadOnlyList<Project> projects, System.Action<IDataReader> read)
        {
            var nonDiscreteChannelReleaseProjects = projects.Where(p => !p.DiscreteChannelRelease)
                .Select(p => p.Id).ToArray();
            // Same batching as the discrete pass, using the channel-agnostic query.
            foreach (var projectIds in nonDiscreteChannelReleaseProjects.BatchWithBlockSize(2000))
            {
                var parameters = new CommandParameterValues
                {
                    { "projectIds", projectIds }
                };
                queryExecutor.DbContext.Database.ExecuteReader(CurrentAndPreviousDeploymentsForNonDiscreteChannelReleaseProjectsQuery, parameters, read);
            }
        }

        /// <summary>
        /// Join projection that keeps both entities addressable in later LINQ steps; the required
        /// init members make every instance carry both.
        /// </summary>
        private class DeploymentAndServerTask
        {
            public required Model.Projects.Deployment Deployment { get; init; }
            public required ServerTask ServerTask { get; init; }
        }
    }
}
