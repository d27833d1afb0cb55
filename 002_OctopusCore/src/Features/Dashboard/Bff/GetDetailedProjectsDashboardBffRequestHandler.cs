/*
 * Builds the paged, detailed projects dashboard for the current user. It loads the space's
 * dashboard configuration, optionally adds a requested project group to it, asks the dashboard
 * resource factory for the dashboard, then prunes projects and groups to what the configuration
 * names. The pruned dashboard is filtered again by a partial project or group name, counted for
 * page details, and paginated by project group. Each project on a page gets one cell per
 * environment of its group, filled from the most relevant task for that project and environment
 * plus tenant progress, and a flag saying whether an active deployment freeze names it. The
 * DashboardResource is changed in place by the pruning and search steps, so they must run before
 * counting and paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Dashboard.Bff.MessageContracts;
using Octopus.Core.Features.Dashboard.ExternalDashboard;
using Octopus.Core.Features.DashboardConfiguration;
using Octopus.Core.Model;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.ShouldNeverHappen;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;
using Octopus.CoreUtilities;
using Octopus.Core.Features.Dashboard.Bff.Mapping;
using Octopus.Core.Features.DeploymentFreezes;
using CalvaDor.MessageContracts.Features.Retention;
using Octopus.Time;

namespace Octopus.Core.Features.Dashboard.Bff
{
    public class GetDetailedProjectsDashboardBffRequestHandler(IDashboardResourceFactory dashboardResourceFactory,
            LoadDashboardConfiguration loadDashboardConfiguration,
            IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore,
            IClock clock)
        : IHandleRequest<GetDetailedProjectsDashboardBffRequest, GetDetailedProjectsDashboardBffResponse>
    {
        readonly IDashboardResourceFactory dashboardResourceFactory = dashboardResourceFactory;
        readonly LoadDashboardConfiguration loadDashboardConfiguration = loadDashboardConfiguration;
        readonly IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore = deploymentFreezeDocumentStore;
        readonly IClock clock = clock;

        /// <summary>
        /// Order matters here: configuration pruning must finish before the search filter in
        /// MapToResponse, because the search keeps a project only when its group is still in
        /// dashboard.ProjectGroups.
        /// </summary>
        public async Task<GetDetailedProjectsDashboardBffResponse> Handle(GetDetailedProjectsDashboardBffRequest request, CancellationToken cancellationToken)
        {
            var configuration = await loadDashboardConfiguration.LoadOrDefault(request.SpaceId, cancellationToken);
            
            // A requested group that is not yet listed is appended to the loaded configuration in
            // memory, so the dashboard is built and pruned as if that group were configured; a
            // group already present is not added twice, and nothing in this handler saves the
            // changed configuration.
            if (request.IncludeProjectGroupId != null && configuration.IncludedProjectGroupIds.All(p => p != request.IncludeProjectGroupId.Value))
                configuration.IncludedProjectGroupIds.Add(request.IncludeProjectGroupId.Value);
            
            var dashboard = await dashboardResourceFactory.CreateForCurrentUser(configuration, true, false, true, cancellationToken);
            
            RemoveBasedOnConfiguration(configuration, dashboard);
            var frozenProjectIds = GetFrozenProjectIds();
            return MapToResponse(dashboard, frozenProjectIds, request);
        }

        /// <summary>
        /// Unions the project ids of every freeze that GetActive reports as active at the current
        /// UTC time; a project named by several freezes appears once, and with no active freezes
        /// the set is empty and no project is marked frozen.
        /// </summary>
        private HashSet<ProjectId> GetFrozenProjectIds()
        {
            var now = clock.GetUtcTime();
            var activeFreezes = deploymentFreezeDocumentStore.Query().GetActive(now);
            return activeFreezes.SelectMany(d => d.ProjectIds).ToHashSet();
        }

        /// <summary>
        /// Prunes the dashboard in place in up to three steps, each run only when its part of the
        /// configuration is non-empty; with nothing included it removes nothing.
        /// </summary>
        void RemoveBasedOnConfiguration(Octopus.Core.Model.Dashboards.DashboardConfiguration configuration, DashboardResource dashboard)
        {
            if (configuration.IncludedTenantIds.Count > 0)
            {
                // With tenants included, only projects that at least one returned tenant links to
                // through its ProjectEnvironments keys are kept; this runs first so the later
                // steps see the reduced project list.
                var referencedProjectIdFromTenants = dashboard.Tenants.SelectMany(x => x.ProjectEnvironments.Keys).ToHashSet();
                dashboard.Projects.RemoveWhere(x => !referencedProjectIdFromTenants.Contains(x.Id.ToTinyType<ProjectId>()));
            }

            if (configuration.IncludedProjectGroupIds.Count > 0)
            {
                // Groups holding an explicitly included project survive even when the group itself
                // is not included, e.g. included groups {G1} plus an included project in G2 keeps
                // both G1 and G2.
                var projectGroupsToKeepFromProjects = dashboard.Projects.Where(p => configuration.IncludedProjectIds.Contains(p.Id.ToProjectId()))
                    .Select(p => p.ProjectGroupId).ToHashSet();

                dashboard.ProjectGroups.RemoveWhere(group => !configuration.IncludedProjectGroupIds.Contains(group.Id) && !projectGroupsToKeepFromProjects.Contains(group.Id));
            }

            // Groups left without any remaining project are dropped when tenants or projects are
            // included; with only group ids configured this step is skipped, so an included group
            // with no projects stays.
            if (configuration.IncludedTenantIds.Count > 0 || configuration.IncludedProjectIds.Count > 0)
            {
                var referencedProjectGroupIds = dashboard.Projects.Select(x => x.ProjectGroupId).ToHashSet();

                dashboard.ProjectGroups.RemoveWhere(group => !referencedProjectGroupIds.Contains(group.Id));
            }
        }

        /// <summary>
        /// Counts projects, not groups, after the search filter. Take 0 gives a single page;
        /// otherwise pages are rounded up with a floor of one, e.g. 45 projects with Take 20 gives
        /// 3 pages, and 0 projects with Take 20 gives 1 page rather than 0.
        /// </summary>
        static PageDetail GetPageDetail(DashboardResource dashboardResource, IPaginationRequest page)
        {
            var totalResults = dashboardResource.Projects.Count;
            var itemsPerPage = page.Take;
            var numberOfPages = page.Take == 0
                ? 1
                : (int)Math.Max(1, Math.Ceiling(totalResults / (double)itemsPerPage));
            return new PageDetail(totalResults, itemsPerPage, numberOfPages);
        }

        /// <summary>
        /// Replaces dashboard.ProjectGroups and dashboard.Projects with filtered lists; a group
        /// matches when its name contains the query ignoring case, and a project is kept when its
        /// own name matches or its group matched.
        /// </summary>
        static void FilterDataBySearchQuery(DashboardResource dashboard, string? searchQuery)
        {
            var filteredGroups = string.IsNullOrEmpty(searchQuery)
                ? dashboard.ProjectGroups
                : dashboard.ProjectGroups.Where(pg => pg.Name.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)).ToList();

            var projectGroupIdsFilteredBySearchQuery =
                filteredGroups.Select(x => x.Id.ToTinyType<ProjectGroupId>()).ToHashSet();

            // With an empty query the name clause is off and every group is in the set, so the
            // only projects dropped are those whose group id is absent from
            // dashboard.ProjectGroups, such as projects whose group was pruned earlier.
            var filteredProjects = dashboard.Projects
                .Where(project =>
                    (!string.IsNullOrEmpty(searchQuery) && project.Name.Contains(searchQuery, StringComparison.OrdinalIgnoreCase)) ||
                    projectGroupIdsFilteredBySearchQuery.Contains(project.ProjectGroupId.ToProjectGroupId()))
                .ToList();

            // Groups of matching projects are added so they still show: for query "api", a group
            // "Backend" survives with only its "Api Gateway" project, while a group named "API
            // Services" keeps all of its projects.
            projectGroupIdsFilteredBySearchQuery.AddRange(filteredProjects.Select(project => project.ProjectGroupId.ToProjectGroupId()));
            
            dashboard.ProjectGroups = dashboard.ProjectGroups.Where(x => projectGroupIdsFilteredBySearchQuery.Contains(x.Id.ToTinyType<ProjectGroupId>()))
                .ToList();
            
            dashboard.Projects = filteredProjects;
        }

        GetDetailedProjectsDashboardBffResponse MapToResponse(DashboardResource dashboard, HashSet<ProjectId> frozenProjectIds, GetDetailedProjectsDashboardBffRequest request)
        {
            // Filtering first means page details and paging both work on the searched lists.
            FilterDataBySearchQuery(dashboard, request.ProjectOrGroupPartialName);

            var pageDetail = GetPageDetail(dashboard, request);
            return new GetDetailedProjectsDashboardBffResponse(
                GetPagedProjectGroups(dashboard, request, frozenProjectIds),
                pageDetail.TotalResults,
                pageDetail.ItemsPerPage,
                pageDetail.NumberOfPages,
                dashboard.IsFiltered);
        }

        // This outlines what project group instances belong to which project group and how many.
        // It expands upon the DashboardResource.ProjectGroups to include Counts and deduplicate ProjectGroups.
        // This might seem weird as the DashboardResource.ProjectGroups ideally should NOT have duplicates, however, they somehow do.
        // This will de-duplicate the dictionary returned.
        static Dictionary<ProjectGroupId, int> ProjectGroupTotals(IReadOnlyList<DashboardProjectGroupResource> projectGroups, IReadOnlyList<DashboardProjectResource> projects)
        {
            var projectGroupTotals = new Dictionary<ProjectGroupId, int>();

            // Counts are taken over all projects passed in, which here are the searched projects
            // before any paging.
            foreach (var projectGroup in projectGroups)
            {
                // Count the projects for the group
                var projectCount = projects.Count(x => x.ProjectGroupId == projectGroup.Id);

                projectGroupTotals.TryAdd(projectGroup.Id.ToProjectGroupId(), projectCount);
            }

            return projectGroupTotals;
        }

        public List<DetailedProjectsDashboardBffProjectGroupResource> GetPagedProjectGroups(DashboardResource source, IPaginationRequest paginationRequest, HashSet<ProjectId> frozenProjectIds)
        {
            var projectGroupTotals = ProjectGroupTotals(source.ProjectGroups, source.Projects);
            
            // Each environment's index in source.Environments becomes its display order;
            // ToDictionary requires environment ids to be unique and throws otherwise.
            var environmentLookup = source.Environments
                .Select((env, index) => new DeploymentEnvironmentReferenceWithOrder(index,
                    env.Id.ToTinyType<DeploymentEnvironmentId>(), env.Name))
                .ToDictionary(e => e.DeploymentEnvironmentId);
            
            // Duplicate group ids keep their first occurrence, matching the totals above.
            var groupLookup = source.ProjectGroups.GroupBy(x => x.Id.ToTinyType<ProjectGroupId>())
                .ToDictionary(g => g.Key, g => g.First());

            // Only project and environment pairs that have dashboard items get an entry; the cell
            // lookup below supplies an empty cell for every other pair.
            var projectDeploymentsForEnvironment = GetProjectDeploymentsForEnvironment(source.Items, source.Tenants, environmentLookup);

            return new ProjectGroupPaginator<DashboardProjectResource, DashboardProjectGroupResource>(
                    new ProjectGroupGetters<DashboardProjectGroupResource>(
                        group => group.Id.ToTinyType<ProjectGroupId>(),
                        group => group.Name
                    ),
                    new ProjectGetters<DashboardProjectResource>(
                        project => project.Id.ToTinyType<ProjectId>(),
                        project => project.Name,
                        project => project.ProjectGroupId.ToTinyType<ProjectGroupId>()
                    ))
                .PaginateGroupsWithEmptyGroups(source.Projects, source.ProjectGroups, paginationRequest)
                .Select(projectGroupReference =>
                {
                    // The indexer throws KeyNotFoundException if the paginator returns a group id
                    // absent from source.ProjectGroups.
                    var projectGroup = groupLookup[projectGroupReference.ProjectGroupId];
                    // Environments unknown to the lookup are dropped and the rest follow source
                    // order, e.g. source [Dev, Test, Prod] with group ids [Prod, Dev, X] gives
                    // columns [Dev, Prod].
                    var projectGroupEnvironments = projectGroup.EnvironmentIds
                        .Where(envId => environmentLookup.ContainsKey(envId))
                        .OrderBy(envId => environmentLookup[envId].Order)
                        .Select(x => new DetailedProjectsDashboardBffProjectGroupEnvironmentResource(x, environmentLookup[x].Name))
                        .ToList();
                    
                    // Projects and their environment cells are deferred Select sequences, not
                    // lists, so they are evaluated when the response is enumerated, reading the
                    // captured lookups and frozen set at that time.
                    var projects = projectGroupReference.Projects.Select(projectReference =>
                    {
                        var projectId = projectReference.Id.ToTinyType<ProjectId>();

                        // Every project gets exactly one cell per group environment, in the
                        // group's column order; a pair with no deployments yields a cell with null
                        // deployment and null tenant progress.
                        var environments = projectGroupEnvironments
                            .Select(environment => projectDeploymentsForEnvironment.GetValueOrDefault(new ProjectEnvironmentCompositeKey(projectId, environment.Id),
                                new DetailedProjectsDashboardBffEnvironmentDeploymentsResource(environment.Id, environment.Name, null, null)));

                        return new DetailedProjectsDashboardBffProjectResource(projectId,
                            projectReference.Name,
                            projectReference.Slug,
                            projectReference.Links["Logo"],
                            projectReference.TenantedDeploymentMode,
                            projectReference.IsDisabled,
                            environments,
                            frozenProjectIds.Contains(projectId));
                    });

                    // The count is over all searched projects in the group, computed before
                    // pagination; a group missing from the totals falls back to 0.
                    return new DetailedProjectsDashboardBffProjectGroupResource(
                        projectGroupReference.ProjectGroupId,
                        projectGroup.Name,
                        projects,
                        projectGroupEnvironments,
                        projectGroupTotals.GetValueOrDefault(projectGroupReference.ProjectGroupId)
                    );
                })
                .ToList();
        }

        /// <summary>
        /// Builds one cell per project and environment pair that appears in dashboardItems,
        /// choosing a single deployment to show and, for tenanted deployments, a progress summary.
        /// </summary>
        Dictionary<ProjectEnvironmentCompositeKey, DetailedProjectsDashboardBffEnvironmentDeploymentsResource> GetProjectDeploymentsForEnvironment(
            IList<DashboardItemResource> dashboardItems,
            IList<DashboardTenantResource> tenants,
            Dictionary<DeploymentEnvironmentId, DeploymentEnvironmentReferenceWithOrder> environmentLookup)
        {
            // Flattens each tenant's project-to-environments map into project, environment and
            // tenant triples and groups tenant ids by pair, e.g. tenants T1 and T2 both connected
            // to P1 in Prod give [T1, T2] for (P1, Prod).
            var projectEnvironmentsWithTenantsLookup = tenants
                .SelectMany(tenant => tenant.ProjectEnvironments.SelectMany(projectEnvironment => projectEnvironment.Value.Select(environmentId => new TenantWithProjectEnvironment(projectEnvironment.Key, environmentId, tenant.Id.ToTinyType<TenantId>()))))
                .GroupBy(x => new ProjectEnvironmentCompositeKey(x.ProjectId, x.EnvironmentId), x => x.TenantId)
                .ToDictionary(group => group.Key, group => group.ToList());

            return dashboardItems
                .GroupBy(x => new ProjectEnvironmentCompositeKey(x.ProjectId, x.EnvironmentId))
                .ToDictionary(x => x.Key, x =>
                {
                    //should never happen but the behaviour is covered by the caller
                    var environment = environmentLookup.TryGetValue(x.Key.EnvironmentId, out var environmentReferenceWithOrder) ? new DashboardEnvironmentResource{Name = environmentReferenceWithOrder.Name, Id = environmentReferenceWithOrder.DeploymentEnvironmentId.Value} : new DashboardEnvironmentResource { Name = ""};
                    // A missing environment is reported through ThisShouldNeverHappen, but the
                    // cell is still built with the fallback environment's name.
                    if(!environmentLookup.ContainsKey(x.Key.EnvironmentId))
                    {
                        ThisShouldNeverHappen.Since("2024-06-26").But("Detailed projects dashboard: environment associated with a dashboard item not found in environment lookup.");
                    }
                    
                    // When no tenant is connected to the pair, FirstOrDefault returns a default
                    // pair whose Value is null, so the fallback list gives a tenant count of zero.
                    var tenantIds = projectEnvironmentsWithTenantsLookup.FirstOrDefault(kv => kv.Key == x.Key).Value
                                    ?? new List<TenantId>();

                    var relevant = x.ToList();

                    var progressOfNodetasksHandledByATenant = GetRelevantDeployment(relevant);
                    // Successes are counted across every item for the pair, not only the chosen
                    // one.
                    var numOfSuccessfulTenantDeployments = relevant.Count(item => item.State == TaskState.Success);

                    // Tenant progress is attached only when the chosen item carries a TenantId;
                    // e.g. 3 items with 2 succeeded for a pair connected to 5 tenants gives
                    // progress (2, 3, 5).
                    return new DetailedProjectsDashboardBffEnvironmentDeploymentsResource(
                        x.Key.EnvironmentId,
                        environment.Name,
                        progressOfNodetasksHandledByATenant,
                        progressOfNodetasksHandledByATenant?.TenantId != null ? new TenantDeploymentProgress(numOfSuccessfulTenantDeployments, relevant.Count, tenantIds.Count) : null
                    );
                });
        }

        /// <summary>
        /// - Grab the first dashboardItem which is in progress OR
        /// - Grab the first dashboardItem which has failed OR
        /// - Grab the first dashboardItem which succeeded with warnings or errors OR
        /// - Grab the first dashboardItem from the available options (oldest first)
        /// </summary>
        DashboardItemResource? GetRelevantDeployment(IList<DashboardItemResource> items)
        {
            // Null or empty input returns null, which then becomes the cell's deployment.
            if (items.IsNullOrEmpty())
            {
                return null;
            }
            
            // Items without a CompletedTime sort by Created; ascending order puts the earliest
            // first, and OrderBy is stable, so ties keep their input order.
            var sortedByCompletedTime = items.OrderBy(item => item.CompletedTime ?? item.Created).ToList();

            // Worked example: A succeeded completing at 10:00, B failed completing at 11:00 and C
            // executing created at 12:00 gives C; without C it gives B; with only plain successes
            // it gives A, the earliest.
            return sortedByCompletedTime.FirstOrDefault(item => item.State == TaskState.Executing) ??
                   sortedByCompletedTime.FirstOrDefault(item => item.State == TaskState.Failed) ??
                   sortedByCompletedTime.FirstOrDefault(item => item.State == TaskState.Success && item.HasWarningsOrErrors) ??
                   sortedByCompletedTime[0];
        }
    }
}
