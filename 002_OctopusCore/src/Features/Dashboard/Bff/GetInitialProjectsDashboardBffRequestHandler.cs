/*
 * Builds the first page of the projects dashboard for a space: the projects picked by the
 * dashboard configuration and the search text, grouped under their project groups and paginated.
 * Handle loads the active deployment freezes, the dashboard configuration and every project group.
 * It then filters the projects and works out which groups to show, including groups that matched
 * the search by name but hold no selected project. MapResponseDetails passes projects and groups
 * to a group-aware paginator and turns each entry into a resource with a logo URL, disabled and
 * frozen flags, and the group's full project count. GetPageDetail takes the paging totals from the
 * filtered project list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Dashboard.Bff.Mapping;
using Octopus.Core.Features.Dashboard.Bff.MessageContracts;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Features.DashboardConfiguration;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Time;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Dashboard.Bff;

using static Octopus.Core.Extensions.DocumentExtensionMethods; // FilterByPartialName stands twice in Octopus.Core.Extensions: this names the fuller one

/// <summary>
/// Search text and the ids of the project groups whose name matched it and that the caller may
/// view; LoadProjects uses the ids to keep every project of such a group, whatever the project's
/// own name.
/// </summary>
internal record ProjectsFilters(string NameQuery, List<string> ProjectGroupIds)
{
    public string NameQuery { get; init; } = NameQuery;
    public List<string> ProjectGroupIds { get; init; } = ProjectGroupIds;
}

public partial class GetInitialProjectsDashboardBffRequestHandler : IHandleRequest<GetInitialProjectsDashboardBffRequest, GetInitialProjectsDashboardBffResponse>
{
    private readonly LoadDashboardConfiguration loadDashboardConfiguration;
    private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    private readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupsDocumentStore;
    private readonly IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore;
    private readonly IOctopusQueryExecutor queryExecutor;
    private readonly IOctopusDbContextProvider dbContextProvider;
    private readonly IClock clock;

    public GetInitialProjectsDashboardBffRequestHandler(
        LoadDashboardConfiguration loadDashboardConfiguration,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<ProjectGroup, string> projectGroupsDocumentStore,
        IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore,
        IOctopusQueryExecutor queryExecutor,
        IOctopusDbContextProvider dbContextProvider,
        IClock clock)
    {
        this.loadDashboardConfiguration = loadDashboardConfiguration;
        this.projectDocumentStore = projectDocumentStore;
        this.projectGroupsDocumentStore = projectGroupsDocumentStore;
        this.deploymentFreezeDocumentStore = deploymentFreezeDocumentStore;
        this.queryExecutor = queryExecutor;
        this.dbContextProvider = dbContextProvider;
        this.clock = clock;
    }

    /// <summary>
    /// The steps run one after another, each awaited before the next. The group lookup has to exist
    /// before group ids are resolved, and the project list has to be final before it is counted and
    /// paginated.
    /// </summary>
    public async Task<GetInitialProjectsDashboardBffResponse> Handle(GetInitialProjectsDashboardBffRequest request, CancellationToken cancellationToken)
    {
        var frozenProjectIds = await GetFrozenProjectIds(cancellationToken);
        var configuration = await loadDashboardConfiguration.LoadOrDefault(request.SpaceId, cancellationToken);
        // Every group is loaded with full permissions, so the lookup can resolve any group id a
        // loaded project points at. The view check below applies only to the groups that match the
        // search.
        var projectGroupLookup = await projectGroupsDocumentStore.Query(QueryOptions.AsUserWithAllPermissions()).ToDictionaryAsync(pg => pg.Id, cancellationToken);
        var projectGroupIdsFilteredByNameAndPermissions = projectGroupLookup.Values
            .FilterByPartialName(request.ProjectOrGroupPartialName)
            .Where(pg => queryExecutor.GetAccessChecker<ProjectGroup>().CanView(pg).IsAllowed)
            .Select(pg => pg.Id).ToList();
        
        var filters = new ProjectsFilters(request.ProjectOrGroupPartialName, projectGroupIdsFilteredByNameAndPermissions);

        var projects = await LoadProjects(configuration, filters, cancellationToken);
        // Distinct is needed because each project adds its group's id, and a group that also
        // matched by name is listed again. The lookup indexer throws if an id has no loaded group.
        var projectGroups = GetFilteredProjectGroupIds(configuration, projects, projectGroupIdsFilteredByNameAndPermissions)
            .Distinct()
            .Select(groupId => projectGroupLookup[groupId])
            .ToList();

        var response = MapResponseDetails(projects, projectGroups, frozenProjectIds, request);
        var pageDetail = GetPageDetail(projects, request);

        // The totals count projects, not groups, so a group shown with no projects adds nothing to
        // them.
        return new GetInitialProjectsDashboardBffResponse(response, pageDetail.TotalResults, pageDetail.ItemsPerPage, pageDetail.NumberOfPages);
    }

    /// <summary>
    /// The projects the dashboard shows, ordered by name. The configuration narrows them as the
    /// dashboard does: the included projects together with the projects of the included groups,
    /// then only those carrying the included tags (no inclusion means every project). The filters
    /// then keep a project whose name holds the search text, or whose group matched it by name.
    /// </summary>
    private async Task<List<Project>> LoadProjects(Octopus.Core.Model.Dashboards.DashboardConfiguration configuration, ProjectsFilters filters, CancellationToken cancellationToken)
    {
        // The whole project set is read into memory, and every later filter runs in memory over
        // this list.
        IEnumerable<Project> projects = await projectDocumentStore.Query().ToListAsync(cancellationToken);

        // Inclusions form a union: a project stays if it is listed by id or if its group is
        // listed.
        if (configuration.IncludedProjectIds.Count > 0 || configuration.IncludedProjectGroupIds.Count > 0)
            projects = projects.Where(p => configuration.IncludedProjectIds.Contains(p.Id.ToProjectId()) || configuration.IncludedProjectGroupIds.Contains(p.ProjectGroupId));

        if (configuration.IncludedProjectTags.Count > 0)
        {
            // Tags become canonical ids, and one database lookup returns the matching project ids.
            // This runs only when tags are configured, after the id and group narrowing.
            var tagProjectIds = await dbContextProvider.GetProjectIdsMatchingTags(configuration.IncludedProjectTags.Select(tag => tag.ToTagCanonicalId()).ToArray(), cancellationToken);
            projects = projects.Where(p => tagProjectIds.Contains(p.Id));
        }

        // A null, empty or whitespace-only search skips name filtering entirely.
        if (!string.IsNullOrWhiteSpace(filters.NameQuery))
            projects = projects.Where(p => p.Name.Contains(filters.NameQuery, StringComparison.OrdinalIgnoreCase) || filters.ProjectGroupIds.Contains(p.ProjectGroupId));

        // Sorted ignoring case, so "alpha" comes before "Beta". Materialising here runs the
        // deferred Where chain once, which matters because the result is counted twice and
        // paginated.
        return projects.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private async Task<HashSet<ProjectId>> GetFrozenProjectIds(CancellationToken cancellationToken)
    {
        // The time is read once, so every freeze is checked against the same instant.
        var now = clock.GetUtcTime();
        // Both bounds are strict: a freeze is not active at the exact instant of its StartDate or
        // EndDate.
        var activeFreezes = await deploymentFreezeDocumentStore.Query()
            .Where(d => now > d.StartDate && now < d.EndDate)
            .ToListAsync(cancellationToken);
        // A project frozen by several overlapping freezes appears once in the set.
        return activeFreezes.SelectMany(d => d.ProjectIds).ToHashSet();
    }

    private List<InitialProjectsDashboardBffProjectGroupResource> MapResponseDetails(
        IReadOnlyList<Project> projects,
        IReadOnlyList<ProjectGroup> projectGroups,
        ISet<ProjectId> frozenProjectIds,
        IPaginationRequest paginationRequest
    )
    {
        var groupLookup = projectGroups.ToDictionary(
            group => TinyType<string>.Create<ProjectGroupId>(group.Id)
        );
        
        // Counts cover every filtered project, not only the current page, so a group's total can
        // exceed the projects it shows here.
        var projectGroupTotals = GetProjectsCountInGroup(projects, projectGroups);
        
        // The getters let the generic paginator read ids, names and group membership, with the
        // plain string ids wrapped as typed ids.
        var paginator = new ProjectGroupPaginator<Project, ProjectGroup>(
            new ProjectGroupGetters<ProjectGroup>(
                group => TinyType<string>.Create<ProjectGroupId>(group.Id),
                group => group.Name
            ),
            new ProjectGetters<Project>(
                project => TinyType<string>.Create<ProjectId>(project.Id),
                project => project.Name,
                project => TinyType<string>.Create<ProjectGroupId>(project.ProjectGroupId)
            )
        );

        var paginated = paginator.PaginateGroupsWithEmptyGroups(projects, projectGroups, paginationRequest);
        
        // Each paginated entry's group id must be in groupLookup, which is built from the same
        // groups that were passed to the paginator.
        return paginated.Select(x =>
        {
            var group = groupLookup[x.ProjectGroupId];
            
            // The projects are mapped lazily with Select; the frozen flag comes from a membership
            // test against the active-freeze set.
            var resolvedProjects = x.Projects.Select(project =>
            {
                var projectId = TinyType<string>.Create<ProjectId>(project.Id);
                return new InitialProjectsDashboardBffProjectResource(
                    projectId,
                    project.Name,
                    GetProjectLogoUrl(project),
                    project.IsDisabled,
                    frozenProjectIds.Contains(projectId)
                );
            });

            return new InitialProjectsDashboardBffProjectGroupResource(
                x.ProjectGroupId,
                group.Name,
                resolvedProjects,
                projectGroupTotals.GetValueOrDefault(x.ProjectGroupId)
            );
        }).ToList();
    }
    
    private static PageDetail GetPageDetail(
        ICollection<Project> projects,
        IPaginationRequest page
    )
    {
        var totalResults = projects.Count;
 
        var itemsPerPage = page.Take;
 
        // This value becomes NumberOfPages, despite its variable name. With 25 projects and Take
        // 10 it is ceil(2.5) = 3. With 0 projects it stays at least 1, and Take 0 gives 1, which
        // avoids dividing by zero.
        var itemsPerPageExcludingEmptyGroups =
            (int) (page.Take == 0 ? 1 : Math.Max(1, Math.Ceiling((double) totalResults / itemsPerPage)));
 
        var pageDetail = new PageDetail(totalResults, itemsPerPage, itemsPerPageExcludingEmptyGroups);
        return pageDetail;
    }
    
    private Href GetProjectLogoUrl(Project project)
    {
        // The cache-buster query value comes from the project, so the logo URL changes with that
        // key.
        return (Href)UrlTemplate.Resolve(
            Route.Api
                .ForSpace(project.SpaceId)
                .ForProject(project.ToProjectPath())
                .Logo,
            new { cacheBuster = CacheBuster.MakeKey(project) },
            false);
    }
    
    
     private Dictionary<ProjectGroupId, int> GetProjectsCountInGroup(
            IReadOnlyList<Project> projects,
            IReadOnlyList<ProjectGroup> projectGroups)
        {
            var result = new Dictionary<ProjectGroupId, int>();
            foreach (var projectGroup in projectGroups)
            {
                // Group ids are compared as raw strings, and each group is scanned against the
                // full project list.
                var count = projects.Count(x => x.ProjectGroupId == projectGroup.Id);
                // TryAdd keeps the first count if two groups share an id, rather than throwing.
                result.TryAdd(projectGroup.Id.ToProjectGroupId(), count);
            }

            return result;
        }
     
    /// <summary>
    /// Returns, possibly with repeats, the ids of the groups to show. These are the groups of the
    /// loaded projects, plus the groups that matched the search by name, unless specific projects
    /// are configured.
    /// </summary>
    private IEnumerable<string> GetFilteredProjectGroupIds(
        Octopus.Core.Model.Dashboards.DashboardConfiguration configuration,
        IReadOnlyList<Project> projects,
        List<string> projectGroupIdsFilteredByName)
    {
        IEnumerable<string> projectGroupIds = projects.Select(project => project.ProjectGroupId);
        // With included projects configured, only groups holding a selected project are shown, so
        // groups that matched the search by name are not added as empty groups.
        if (configuration.IncludedProjectIds.Count != 0) return projectGroupIds;
        
        var groupIds = projectGroupIds.Concat(projectGroupIdsFilteredByName);
        if (configuration.IncludedProjectGroupIds.Count != 0)
            return groupIds.Where(groupId => configuration.IncludedProjectGroupIds.Contains(groupId));
        return groupIds;
    }
}
