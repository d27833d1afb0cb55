/*
 * Builds the projects dashboard page for one space from its dashboard configuration and the
 * request's paging and name filter. Handle loads the configuration first, because every later step
 * reads its project, environment and tenant filters. It then pages the matching projects and loads
 * the project groups, lifecycle channels, lifecycles and environments behind that page. From these
 * it works out which environment columns each group shows, fetches the deployments for those cells
 * and keeps only the highest release version per project and environment. Per-group project counts
 * and currently frozen projects are added before ProjectsPageResourceMapper shapes the response
 * and the page count is derived.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using NodaTime.Extensions;
using Octopus.Core.Features.Dashboard.Bff.MessageContracts;
using Octopus.Core.Features.Dashboard.Bff.Mapping;
using Octopus.Core.Features.DashboardConfiguration;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Versioning.Octopus;
using TagCanonicalIdExtensionMethods = CalvaDor.MessageContracts.Features.TagSets.TagCanonicalIdExtensionMethods;
using TenantIdExtensionMethods = CalvaDor.MessageContracts.Features.Tenants.TenantIdExtensionMethods;
using Serilog;
using Octopus.Core.Model.DeploymentFreezes;
using Channel = Octopus.Core.Model.Projects.Channel;
using Deployment = Octopus.Core.Model.Projects.Deployment;
using Environment = Octopus.Core.Model.Environments.StaticDeploymentEnvironment;
using IClock = Octopus.Time.IClock;

namespace Octopus.Core.Features.Dashboard.Bff
{
    using Octopus.Core.Extensions;

    /// <summary>
    /// Request handler for the projects page. Each loading step runs inside a Debug-level timed
    /// operation, and the scopes are nested so that the values from earlier steps stay in scope for
    /// later ones.
    /// </summary>
    public class GetProjectsPageBffRequestHandler(
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
        IReadOnlyDocumentStore<Environment, string> environmentDocumentStore,
        IReadOnlyDocumentStore<Channel, string> channelRepository,
        IReadOnlyDocumentStore<Model.Lifecycles.Lifecycle, string> lifecycleDocumentStore,
        ProjectsPageResourceMapper projectsPageResourceMapper,
        LoadDashboardConfiguration loadDashboardConfiguration,
        IOctopusQueryExecutor queryExecutor,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        IOctopusDbContextProvider dbContextProvider,
        ILogger logger,
        IReadOnlyDocumentStore<Model.DeploymentFreezes.DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore,
        IClock clock)
        : IHandleRequest<GetProjectsPageBffRequest, GetProjectsPageBffResponse>
    {
        /// <summary>
        /// Keeps the injected channel store in a field under the name that Handle queries.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore = channelRepository;

        /// <summary>
        /// Runs the steps strictly in sequence because each one feeds the next. Paged projects give
        /// group and channel IDs, channels add lifecycle IDs, lifecycles plus environments give the
        /// columns, and all of these feed the mapper.
        /// </summary>
        public async Task<GetProjectsPageBffResponse> Handle(
            GetProjectsPageBffRequest request, CancellationToken cancellationToken)
        {
            // Declared outside the timed scope so the loaded configuration is still available to
            // every later step.
            Model.Dashboards.DashboardConfiguration? configuration;
            using (var configurationOperation = logger.BeginTimedOperation("Loading dashboard configuration")
                       .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
            {
                // LoadOrDefault falls back to a default configuration when the space has none
                // saved, and the result is used below without a null check.
                configuration = await loadDashboardConfiguration.LoadOrDefault(request.SpaceId, cancellationToken);
                configurationOperation.Complete();
            }

            using (var projectsOperation = logger.BeginTimedOperation("Loading projects").WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
            {
                // Returns only the requested page of projects plus the total match count, which is
                // later used for the page count.
                var (pagedProjects, totalResults) = await GetProjects(request, configuration, cancellationToken);
                projectsOperation.Complete();

                using (var projectGroupsOperation = logger.BeginTimedOperation("Loading project groups")
                           .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
                {
                    // A set, so a group with several projects on this page is fetched and counted
                    // once; it is also reused for the group totals below.
                    var pagedProjectGroupIds = pagedProjects.Select(p => p.ProjectGroupId).ToHashSet();
                    // Group loading bypasses per-group permission checks, because access was
                    // already decided at project level in GetProjects.
                    var pagedProjectGroups = await projectGroupDocumentStore
                        .AsUserWithAllPermissions("Permissions scoped to individual projects do not provide access to their respective project groups. We've already filtered out unauthorized projects so we should only be retrieving viewable project groups here.")
                        .GetManyAsync(pagedProjectGroupIds, cancellationToken);
                    projectGroupsOperation.Complete();

                    using (var channelsOperation = logger.BeginTimedOperation("Loading channels")
                               .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
                    {
                        // Project IDs from the current page only, so the channel and deployment
                        // queries stay limited to what is displayed.
                        var projectIds = pagedProjects.Select(p => p.Id.ToProjectId()).ToList();
                        // Only lifecycle-type channels are loaded, since the channel is needed
                        // here only for the LifecycleId that can widen a project's allowed
                        // environments.
                        var projectChannels = await channelDocumentStore
                            .AsUserWithAllPermissions("The projects page shouldn't require ChannelView to view. Only LifecycleId is required from channels.")
                            .Query()
                            .Where(c => projectIds.Contains(c.ProjectId))
                            .Where(c => c.Type == ChannelType.Lifecycle)
                            .ToListAsync(cancellationToken);
                        channelsOperation.Complete();

                        using (var lifecyclesOperation = logger.BeginTimedOperation("Loading lifecycles")
                                   .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
                        {
                            // Combines each project's own lifecycle with every channel lifecycle
                            // that is set. The set removes lifecycles shared by many projects, so
                            // each is fetched once.
                            var lifecycleIds = pagedProjects
                                .Select(p => p.LifecycleId)
                                .Concat(projectChannels.Where(c => c.LifecycleId != null).Select(c => c.LifecycleId!.Value))
                                .ToHashSet();
                            // TryGetManyAsync is used for the set of IDs, loaded with all
                            // permissions because only environment information is taken from them.
                            var projectLifecycles = await lifecycleDocumentStore
                                .AsUserWithAllPermissions("The projects page shouldn't require LifecycleView to view. Only environment info is required from lifecycles.")
                                .TryGetManyAsync(lifecycleIds, cancellationToken);
                            lifecyclesOperation.Complete();

                            using (var environmentsOperation = logger.BeginTimedOperation("Loading environments")
                                       .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
                            {
                                // The environment list comes back sorted by SortOrder, and that
                                // order is carried into the group column order below.
                                var environments = await GetEnvironments(configuration, cancellationToken);
                                environmentsOperation.Complete();

                                using (var projectGroupEnvironmentsOperation = logger.BeginTimedOperation("Get project groups with envs")
                                           .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
                                {
                                    // Pure in-memory step: for each project group, the dashboard
                                    // environments any of its paged projects can deploy to.
                                    var projectGroupsWithEnvironmentIds =
                                        GetProjectGroupsWithEnvironments(pagedProjects, pagedProjectGroups, environments, projectLifecycles,
                                            projectChannels);
                                    projectGroupEnvironmentsOperation.Complete();

                                    // Stays empty when there are no projects or no environments,
                                    // so the mapper still receives a list and the deployment
                                    // queries are skipped.
                                    var deployments = new List<ProjectsPageDeployment>();
                                    if (pagedProjects.Any() && environments.Any())
                                    {
                                        // Tenant filtering is active if either explicit tenant IDs
                                        // or tenant tags are configured.
                                        var isDashboardFilteredByTenant = configuration.IncludedTenantIds.Count > 0 ||
                                                                          configuration.IncludedTenantTags.Count > 0;
                                        // With no tenant filter the empty list is passed but
                                        // ignored, because the flag below keeps the tenant
                                        // condition off the query.
                                        var tenantIds = isDashboardFilteredByTenant
                                            ? await GetTenantIds(configuration, cancellationToken)
                                            : new List<string>();

                                        using (var rowNumberOperation = logger.BeginTimedOperation("Running ROW_NUMBER query")
                                                   .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
                                        {
                                            // Environment and tenant IDs are converted to their
                                            // typed IDs to match the Deployment columns used in
                                            // the query.
                                            deployments = await GetProjectPageDeployments(projectIds,
                                                environments.Select(e => e.Id.ToDeploymentEnvironmentId()).ToList(),
                                                tenantIds.Select(id => id.ToTenantId()).ToList(), isDashboardFilteredByTenant,
                                                cancellationToken);
                                            // Can leave more than one deployment per cell, for
                                            // example one per tenant, as long as they share the
                                            // top version.
                                            deployments = RestrictToHighestLatestVersionPerProjectAndEnvironment(deployments);
                                            rowNumberOperation.Complete();
                                        }
                                    }

                                    using (var projectGroupTotalsOperation = logger.BeginTimedOperation("Getting project group totals")
                                               .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
                                    {
                                        // Counts every project in each group with no dashboard or
                                        // name filter applied, so a group total can exceed the
                                        // number of its projects on this page.
                                        var projectGroupTotals =
                                            await GetProjectGroupTotals(pagedProjectGroupIds, cancellationToken);
                                        projectGroupTotalsOperation.Complete();

                                        using (var frozenProjectsOperation = logger.BeginTimedOperation("Getting frozen projects")
                                                   .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
                                        {
                                            // Project IDs under a freeze that is in effect at the
                                            // current UTC time.
                                            var frozenProjectIds =
                                                await GetFrozenProjectIds(cancellationToken);
                                            frozenProjectsOperation.Complete();

                                            using (var mappingOperation = logger.BeginTimedOperation("Mapping response")
                                                       .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
                                            {
                                                // The totals dictionary is never null here:
                                                // GetProjectGroupTotals always builds and returns a
                                                // new instance.
                                                var mappedProjectGroups = projectsPageResourceMapper.Map(pagedProjects,
                                                    projectGroupsWithEnvironmentIds,
                                                    projectGroupTotals!, environments, deployments, frozenProjectIds);

                                                // Take 0 is treated as one page. Otherwise the count
                                                // is rounded up with a floor of 1; for example 45
                                                // results at 20 per page gives ceil(2.25) = 3, and 0
                                                // results gives max(1, 0) = 1.
                                                var pageCount = request.Take == 0 ? 1 : (int)Math.Max(1, Math.Ceiling((double)totalResults / request.Take));
                                                mappingOperation.Complete();

                                                return new GetProjectsPageBffResponse(mappedProjectGroups,
                                                    totalResults: totalResults,
                                                    itemsPerPage: request.Take,
                                                    numberOfPages: pageCount);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Runs one COUNT query per group ID, so the number of round trips grows with the number of
        /// distinct groups on the page. TryAdd means a repeated ID would keep its first count,
        /// although the set input already rules that out.
        /// </summary>
        private async Task<Dictionary<string, int>?> GetProjectGroupTotals(HashSet<string> pagedProjectGroupIds,
            CancellationToken cancellationToken)
        {
            var projectGroupTotals = new Dictionary<string, int>();
            foreach (var projectGroupId in pagedProjectGroupIds)
            {
                var projectGroupTotal =
                    await projectDocumentStore.Query().Where(x => x.ProjectGroupId == projectGroupId)
                        .CountAsync(cancellationToken);
                projectGroupTotals.TryAdd(projectGroupId, projectGroupTotal);
            }

            return projectGroupTotals;
        }

        /// <summary>
        /// Keeps, per project and environment, only the deployments of the highest release version
        /// seen there. Deployments of lower versions are dropped even if they are newer.
        /// </summary>
        private List<ProjectsPageDeployment> RestrictToHighestLatestVersionPerProjectAndEnvironment(
            List<ProjectsPageDeployment> deployments)
        {
            // The key is the project ID string followed directly by the environment ID string,
            // e.g. "Projects-1" + "Environments-2".
            var deploymentsByProjectAndEnvironment = deployments.GroupBy(i => i.ProjectId.Value + i.EnvironmentId.Value);

            Dictionary<string, string> highestLatestVersionPerProjectAndEnvironment = new();
            foreach (var grouping in deploymentsByProjectAndEnvironment)
            {
                // Versions are compared after parsing rather than as text, so for instance 1.10.0
                // ranks above 1.9.0. First is safe because GroupBy never yields an empty group.
                highestLatestVersionPerProjectAndEnvironment[grouping.Key] = grouping
                    .Select(i => new { SemanticVersion = OctopusVersionParser.Parse(i.ReleaseVersion), Item = i })
                    .OrderByDescending(pair => pair.SemanticVersion)
                    .First().Item.ReleaseVersion;
            }

            // Every deployment has a key in the dictionary, since it was built from these same
            // deployments. Ties on the top version all survive.
            return deployments.Where(i => highestLatestVersionPerProjectAndEnvironment[i.ProjectId.Value + i.EnvironmentId.Value] == i.ReleaseVersion).ToList();
        }

        /// <summary>
        /// One parser instance is shared by all handler instances and used only for version
        /// comparison.
        /// </summary>
        private static readonly OctopusVersionParser OctopusVersionParser = new();

        /// <summary>
        /// Builds a single database query that applies the dashboard filters and name search,
        /// sorts, and returns one page plus the total count.
        /// </summary>
        private async Task<(List<Project> PagedProjects, int TotalResults)> GetProjects(GetProjectsPageBffRequest request, Model.Dashboards.DashboardConfiguration configuration, CancellationToken cancellationToken)
        {
            // Permission checks apply to results only, so projects the user cannot see are left
            // out instead of raising an error.
            var queryableProjects = projectDocumentStore
                .ApplyChecksToResultsOnly("The projects page shouldn't throw permissions errors, we should just return an empty response.")
                .Query();
            // Project groups come straight from the EF context so they can be joined on the
            // server, giving each project its group name for sorting and searching.
            var queryableProjectGroups = (await dbContextProvider.GetAsync(cancellationToken))
                .Set<ProjectGroup>();

            var projectsJoinedWithProjectGroups = queryableProjects
                .Join(queryableProjectGroups,
                    project => project.ProjectGroupId,
                    projectGroup => projectGroup.Id,
                    (project, projectGroup) => new {  Project = project, ProjectGroupName = projectGroup.Name });

            // Each configured filter narrows the same query, so filters combine with AND; an empty
            // filter list adds no condition.
            if (configuration.IncludedProjectIds.Count > 0)
            {
                projectsJoinedWithProjectGroups = projectsJoinedWithProjectGroups.Where(p => configuration.IncludedProjectIds.Contains(p.Project.Id.ToProjectId()));
            }

            if (configuration.IncludedProjectGroupIds.Count > 0)
            {
                // Copied into a list so the Contains call in the Where clause can be translated
                // into a SQL IN condition.
                var projectGroupIds = configuration.IncludedProjectGroupIds.ToList();
                projectsJoinedWithProjectGroups = projectsJoinedWithProjectGroups.Where(p => projectGroupIds.Contains(p.Project.ProjectGroupId));
            }

            if (configuration.IncludedProjectTags.Count > 0)
            {
                var tags = configuration.IncludedProjectTags.Select(tag => tag.ToTagCanonicalId()).ToArray();
                // Tag matching runs as a separate query that yields project IDs, which then
                // constrain the main query.
                var projectIdsMatchingTags = await dbContextProvider.GetProjectIdsMatchingTags(tags, cancellationToken);
                projectsJoinedWithProjectGroups = projectsJoinedWithProjectGroups.Where(p => projectIdsMatchingTags.Contains(p.Project.Id));
            }

            if (!request.ProjectOrGroupPartialName.IsNullOrEmpty())
            {
                // A single LIKE pattern matches either the project name or its group name, so
                // searching a group name returns all of its projects.
                var groupOrNameLike = request.ProjectOrGroupPartialName.ToLikeParameter();
                projectsJoinedWithProjectGroups = projectsJoinedWithProjectGroups.Where(p => 
                    EF.Functions.Like(p.Project.Name, groupOrNameLike) || 
                    EF.Functions.Like(p.ProjectGroupName, groupOrNameLike));
            }

            // Sorting by group name and then project name keeps each group's projects together
            // across page boundaries before Skip and Take are applied.
            var (pagedProjects, totalCount) = await projectsJoinedWithProjectGroups
                .OrderBy(p => p.ProjectGroupName)
                .ThenBy(p => p.Project.Name)
                .Select(p => p.Project)
                .ToListWithCountAsync(request.Skip, request.Take, cancellationToken);
            return (pagedProjects, totalCount);
        }

        /// <summary>
        /// Returns the environments that form the dashboard columns in SortOrder. An empty ID set
        /// means no restriction, so every environment the user can read is loaded.
        /// </summary>
        private async Task<IReadOnlyList<Environment>> GetEnvironments(Model.Dashboards.DashboardConfiguration configuration, CancellationToken cancellationToken)
        {
            // Starts from the explicitly configured environment IDs, as plain strings.
            var includedEnvironmentIds = new HashSet<string>(configuration.IncludedEnvironmentIds.Select(id => id.Value));
            if (configuration.IncludedEnvironmentTags.Count > 0)
            {
                var tags = configuration.IncludedEnvironmentTags.Select(tag => tag.ToTagCanonicalId()).ToArray();
                var environmentIdsMatchingTags = await dbContextProvider.GetEnvironmentIdsMatchingTags(tags, cancellationToken);
                // With both IDs and tags configured, only environments in both sets are kept. With
                // tags alone, the tag matches become the set.
                includedEnvironmentIds = includedEnvironmentIds.Count > 0
                    ? includedEnvironmentIds.Intersect(environmentIdsMatchingTags).ToHashSet()
                    : environmentIdsMatchingTags;
            }

            // A non-empty set is fetched by ID, while the unrestricted case reads the whole table
            // through the full-table cache.
            var environments = includedEnvironmentIds.Count > 0
                ? await environmentDocumentStore
                    .ApplyChecksToResultsOnly("The projects page shouldn't throw permissions errors, we should just return an empty response.")
                    .TryGetManyAsync(includedEnvironmentIds.ToList(), cancellationToken)
                : await environmentDocumentStore
                    .ApplyChecksToResultsOnly("The projects page shouldn't throw permissions errors, we should just return an empty response.")
                    .WithFullTableCache()
                    .Query()
                    .ToListAsync(cancellationToken);

            return environments.OrderBy(e => e.SortOrder).ToList();
        }

        /// <summary>
        /// Resolves the configured tenant IDs and tenant tags to the tenant IDs the user can see;
        /// the result feeds the deployment tenant filter.
        /// </summary>
        private async Task<List<string>> GetTenantIds(Model.Dashboards.DashboardConfiguration configuration, CancellationToken cancellationToken)
        {
            using var timedOperation = logger.BeginTimedOperation("Loading tenants").WithLogEventLevel(Serilog.Events.LogEventLevel.Debug);
            
            var tenantIds = configuration.IncludedTenantIds.Select(id => id.Value).ToArray();
            var tenantTags = configuration.IncludedTenantTags.Select(tag => tag.ToTagCanonicalId()).ToArray();

            // FilterByTenantIdsOrTags runs in memory over the cached tenant table rather than in
            // SQL, and only the IDs are kept.
            var tenantIdsList = await tenantDocumentStore
                .WithFullTableCache("Using FTC here because the expression in FilterByTenantIdsOrTags can't be translated by EF")
                .ApplyChecksToResultsOnly("The projects dashboard shouldn't require TenantView to view as untenanted deployments are still visible.")
                .Query()
                .FilterByTenantIdsOrTags(tenantIds, tenantTags)
                .Select(t => t.Id)
                .ToListAsync(cancellationToken);

            timedOperation.Complete();
            return tenantIdsList;
        }

        /// <summary>
        /// Read once so every freeze is compared with the same instant.
        /// </summary>
        private async Task<HashSet<ProjectId>> GetFrozenProjectIds(CancellationToken cancellationToken)
        {
            var now = clock.GetUtcTime();
            // Both bounds are strict, so a freeze starting or ending exactly now does not count.
            // Project lists from overlapping freezes merge in the set.
            return (await deploymentFreezeDocumentStore.Query()
                    .Where(d => (now > d.StartDate && now < d.EndDate))
                    .ToListAsync(cancellationToken))
                .SelectMany(d => d.ProjectIds).ToHashSet();
        }

        /// <summary>
        /// Per project group, returns the dashboard environments reachable by any of its paged
        /// projects, in dashboard column order.
        /// </summary>
        private List<(ProjectGroup projectGroup, ReferenceCollection<DeploymentEnvironmentId> environmentIds)> GetProjectGroupsWithEnvironments(
            IReadOnlyList<Project> projects,
            IReadOnlyList<ProjectGroup> projectGroups,
            IReadOnlyList<Environment> environments,
            IReadOnlyList<Model.Lifecycles.Lifecycle> lifecycles,
            IReadOnlyList<Channel> channels)
        {
            // Indexes the lifecycles and channels once so that the per-project lookups below do
            // not rescan them.
            var environmentsData = new EnvironmentsData(lifecycles, environments, channels);
            // Deferred sequence in SortOrder, re-enumerated for each group by Intersect.
            var orderedEnvironmentIds = environments.Select(e => e.Id.ToDeploymentEnvironmentId());

            // environment ids for each project
            var projectsWithEnvironmentIds = projects.Select(project =>
            {
                var environmentIds = environmentsData.GetEnvironmentIds(project);
                return (project, environmentIds);
            }).ToList();

            // environment ids for each project groups
            var projectGroupsWithEnvironmentIds = projectGroups.Select(projectGroup =>
            {
                var envs = projectsWithEnvironmentIds
                    .Where(p => p.project.ProjectGroupId == projectGroup.Id)
                    .SelectMany(p => p.environmentIds);

                // Intersect keeps the dashboard order and drops duplicates. For columns A, B, C
                // and project environments {C, A, C}, the result is A, C; environments outside the
                // dashboard are excluded.
                return (projectGroup, new ReferenceCollection<DeploymentEnvironmentId>(orderedEnvironmentIds.Intersect(envs)));
            });

            return projectGroupsWithEnvironmentIds.ToList();
        }

        /// <summary>
        /// Loads the deployments of the given projects into the given environments, optionally
        /// limited to tenants, and joins them in memory with their server tasks, releases and
        /// pending interruptions.
        /// </summary>
        private async Task<List<ProjectsPageDeployment>> GetProjectPageDeployments(
            List<ProjectId> projectIds,
            List<DeploymentEnvironmentId> environmentIds,
            List<TenantId> tenantIds,
            bool isDashboardFilteredByTenant,
            CancellationToken cancellationToken)
        {
            // With the tenant flag set and an empty tenant list, no deployment matches. Any
            // deployment whose TenantId is not in the list is also excluded.
            var query = queryExecutor.Query<Deployment>()
                .Where(d => projectIds.Contains(d.ProjectId))
                .Where(d => environmentIds.Contains(d.EnvironmentId));
            
            if (isDashboardFilteredByTenant)
            {
                query = query.Where(d => tenantIds.Contains(d.TenantId));
            }

            var matchingDeployments = await query.ToListAsync(cancellationToken);
            // Distinct task and release IDs keep the follow-up IN queries as small as possible.
            var taskIds = matchingDeployments.Select(d => d.TaskId).Distinct().ToArray();
            var releaseIds = matchingDeployments.Select(d => d.ReleaseId).Distinct().ToArray();

            // Indexed by ID so each deployment can find its task and release without another scan.
            var serverTasksById = (await queryExecutor.Query<Model.ServerTasks.ServerTask>()
                    .Where(t => taskIds.Contains(t.Id))
                    .ToListAsync(cancellationToken))
                .ToDictionary(t => t.Id);
            var releasesById = (await queryExecutor.Query<Model.Projects.Release>()
                    .Where(r => releaseIds.Contains(r.Id))
                    .ToListAsync(cancellationToken))
                .ToDictionary(r => r.Id);
            
            // Collects the types of the pending interruptions of tasks that are not yet
            // completed; a task without any gets an empty list.
            var incompleteTaskIds = serverTasksById.Values.Where(t => !t.IsCompleted).Select(t => t.Id).ToArray();
            // Only incomplete tasks are queried, because completed tasks are not expected to have
            // pending interruptions to show.
            var pendingInterruptions = await queryExecutor.Query<Model.ServerTasks.Interruption>()
                .Where(i => incompleteTaskIds.Contains(i.TaskId) && i.Status == Model.ServerTasks.InterruptionStatus.Pending)
                .ToListAsync(cancellationToken);
            
            // The types are grouped by task, so a task with two pending manual steps maps to a
            // list of two entries.
            Dictionary<string, List<InterruptionType>> pendingInterruptionTypeByTaskId = pendingInterruptions
                .GroupBy(x => x.TaskId)
                .ToDictionary(grp => grp.Key, grp => grp.Select(x => x.Type).ToList());

            // Inner joins: a deployment whose release (in the same project) or task is missing is
            // left out.
            List<ProjectsPageDeployment> deployments = matchingDeployments
                .Where(d => releasesById.TryGetValue(d.ReleaseId, out var release) && release.ProjectId == d.ProjectId && serverTasksById.ContainsKey(d.TaskId))
                .Select(deployment =>
                {
                    // The indexer cannot fail here, because the Where above already checked that
                    // the task ID exists.
                    var serverTask = serverTasksById[deployment.TaskId];
                    return new ProjectsPageDeployment
                    {
                        ProjectId = deployment.ProjectId,
                        EnvironmentId = deployment.EnvironmentId,
                        DeploymentId = deployment.Id,
                        TenantId = deployment.TenantId,
                        ReleaseVersion = releasesById[deployment.ReleaseId].Version,
                        Created = deployment.Created,
                        QueueTime = serverTask.QueueTime,
                        StartTime = serverTask.StartTime,
                        CompletedTime = serverTask.CompletedTime,
                        State = serverTask.State,
                        HasWarningsOrErrors = serverTask.HasWarningsOrErrors,
                        ErrorMessage = serverTask.ErrorMessage,
                        PendingInterruptionTypes = pendingInterruptionTypeByTaskId.TryGetValue(deployment.TaskId, out var interruptionTypes)
                            ? interruptionTypes
                            : new List<InterruptionType>()
                    };
                }).ToList();
            
            return deployments;
        }

        /// <summary>
        /// Works out which environments each project can deploy to, from its own lifecycle plus the
        /// lifecycles of its lifecycle channels.
        /// </summary>
        class EnvironmentsData
        {
            /// <summary>
            /// Project ID to the lifecycle IDs of its channels. A project can appear several times,
            /// and projects without channels give an empty sequence.
            /// </summary>
            private readonly ILookup<ProjectId, LifecycleId> projectLifecyclesFromChannels;
            /// <summary>
            /// Lifecycle ID to its environments. The Lazy delays building the phase view until a
            /// lifecycle is first used, then reuses it for every project that shares it.
            /// </summary>
            private readonly IReadOnlyDictionary<LifecycleId, Lazy<IReadOnlyCollection<DeploymentEnvironmentId>>> environmentsByLifeCycle;

            public EnvironmentsData(IReadOnlyList<Model.Lifecycles.Lifecycle> allLifecycles, IReadOnlyCollection<Environment> allEnvironments, IReadOnlyCollection<Channel> allChannels)
            {
                projectLifecyclesFromChannels = allChannels
                    .Where(c => c.LifecycleId != null)
                    .ToLookup(c => c.ProjectId, c =>
                    {
                        // Resolves the channel's lifecycle reference against the loaded lifecycles
                        // with IsMatch. A lifecycle that was not loaded gives null.
                        var lifecycle = allLifecycles.FirstOrDefault(l => l.IsMatch(c.LifecycleId));
                        return lifecycle?.Id.ToLifecycleId();
                    });

                // ToDictionary throws on a duplicate lifecycle ID; the input comes from a set of
                // IDs.
                environmentsByLifeCycle = allLifecycles.ToDictionary(
                    l => l.Id.ToLifecycleId(),
                    l => new Lazy<IReadOnlyCollection<DeploymentEnvironmentId>>(
                        () =>
                        {
                            // The lifecycle's phases are resolved against the environment list,
                            // and every phase's deployment targets are flattened into one array.
                            var environments = l.BuildPhaseView(allEnvironments);

                            return environments.SelectMany(phase => phase.GetAllDeploymentTargets()).ToArray();
                        }));
            }

            /// <summary>
            /// Because channel may have more fine grained lifecycle, we need to keep a list of all allowed
            /// environments instead of project's lifecycle's environments.
            /// </summary>
            public ReferenceCollection<DeploymentEnvironmentId> GetEnvironmentIds(Project project)
            {
                // Collects the project's own lifecycle environments first, then those of each
                // channel lifecycle. An environment allowed by several lifecycles is added once
                // per lifecycle.
                var environmentIds = new ReferenceCollection<DeploymentEnvironmentId>();
                
                // Indexes the dictionary directly, so the project's lifecycle must be among the
                // loaded lifecycles.
                environmentIds.AddRange(environmentsByLifeCycle[project.LifecycleId.ToLifecycleId()].Value);
                // The lookup returns an empty sequence for a project with no lifecycle channels,
                // so only its own lifecycle applies.
                foreach (var child in projectLifecyclesFromChannels[project.Id.ToProjectId()])
                {
                    environmentIds.AddRange(environmentsByLifeCycle[child].Value);
                }
                return environmentIds;
            }
        }
    }
}
