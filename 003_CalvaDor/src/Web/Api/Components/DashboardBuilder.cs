/*
 * Builds the dashboard resource for the current user: projects, environments, project groups,
 * tenants and deployment items. BuildDashboard gets raw data either freshly loaded for requested
 * release ids or from a short-lived per-space cache. It then filters that data by the principal's
 * view permissions, converts it to resources with links, prunes it by the request configuration
 * and drops empty project groups. Last, it can keep only the highest release version per project
 * and environment. The raw load reads every table with all permissions, so permission filtering
 * must run on every call, cached or not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using ReferenceCollection = CalvaDor.MessageContracts.ReferenceCollection;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Dashboard;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Security;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Util;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using Octopus.Diagnostics;
using CalvaDor.Caching;
using CalvaDor.Web.Routes.Api;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace CalvaDor.Web.Api.Components
{
    /// <summary>
    /// Disposal only writes a trace message; the cache it reports on is the injected one and is
    /// left untouched.
    /// </summary>
    public class DashboardBuilder : IDashboardBuilder, IDisposable
    {
        private readonly IOctopusRelationalStore relationalStore;
        private readonly ILog log;
        private readonly IIsMultiTenancyEnabledProvider isMultiTenancyEnabledProvider;
        private readonly DashboardItemConverter dashboardItemConverter;
        private readonly ProjectRoutes projectRoutes;
        private readonly TenantRoutes tenantRoutes;
        private readonly EnvironmentRoutes environmentRoutes;
        private readonly ProjectGroupRoutes projectGroupRoutes;
        private readonly IDashboard dashboard;
        private readonly IOctopusCache cache;
        private readonly PermissionsQueryRestrictor permissionsQueryRestrictor;
        private readonly ISinglePartitionPrincipal principal;
        private readonly ISpacePartition spacePartition;
        private readonly IOctopusQueryExecutor queryExecutor;
        /// <summary>
        /// Set on every BuildDashboard call and read later by RemoveBasedOnConfiguration; when
        /// null, tenant tag filtering is skipped.
        /// </summary>
        TenantTagMatcher tenantTagTestController = null;

        public DashboardBuilder(IOctopusRelationalStore relationalStore,
            ILog log,
            ISpacePartition spacePartition,
            IOctopusQueryExecutor queryExecutor,
            IIsMultiTenancyEnabledProvider isMultiTenancyEnabledProvider,
            DashboardItemConverter dashboardItemConverter,
            ProjectRoutes projectRoutes,
            TenantRoutes tenantRoutes,
            EnvironmentRoutes environmentRoutes,
            ProjectGroupRoutes projectGroupRoutes,
            IDashboard dashboard,
            IOctopusCache cache,
            PermissionsQueryRestrictor permissionsQueryRestrictor,
            ISinglePartitionPrincipal principal)
        {
            this.relationalStore = relationalStore;
            this.log = log;
            this.cache = cache;
            this.permissionsQueryRestrictor = permissionsQueryRestrictor;
            this.principal = principal;
            this.spacePartition = spacePartition;
            this.queryExecutor = queryExecutor;
            this.isMultiTenancyEnabledProvider = isMultiTenancyEnabledProvider;
            this.dashboardItemConverter = dashboardItemConverter;
            this.projectRoutes = projectRoutes;
            this.tenantRoutes = tenantRoutes;
            this.environmentRoutes = environmentRoutes;
            this.projectGroupRoutes = projectGroupRoutes;
            this.dashboard = dashboard;
            log.Trace("Initializing dashboard cache...");
        }

        /// <summary>
        /// The order of steps matters: permission filtering before conversion, configuration
        /// pruning after conversion, empty-group removal after pruning, and the version restriction
        /// last so it chooses among items that survived every filter.
        /// </summary>
        public DashboardResource BuildDashboard(DashboardConfiguration configuration, TenantTagMatcher tenantTagMatcher = null, bool highestLatestVersionPerProjectAndEnvironment = false)
        {
            this.tenantTagTestController = tenantTagMatcher;
            // Requested release ids bypass the cache, because the cache key does not include them
            // and their items come from the release-grouped dashboard query rather than the plain
            // one.
            var (dashboardData, canonicalTagNameMapper) = configuration.IncludedReleaseIds.Any()
                ? LoadFreshDashboard(configuration.IncludedReleaseIds.ToArray())
                : GetCachedDashboard();

            // Cached data is shared by all users of the space and is unfiltered, so permissions
            // are applied here on every call before any resource is built.
            var userBoard = CreateDashboard(FilterBasedOnPermissions(dashboardData));
            RemoveBasedOnConfiguration(userBoard, configuration, canonicalTagNameMapper);
            userBoard.ProjectLimit = configuration.ProjectLimit;
            // Runs after configuration pruning, so groups whose projects were all removed by
            // project filters disappear too.
            RemoveEmptyProjectGroups(userBoard);

            if (highestLatestVersionPerProjectAndEnvironment)
            {
                RestrictToHighestLatestVersionPerProjectAndEnvironment(userBoard);
            }

            return userBoard;
        }

        /// <summary>
        /// Example: items for one project and environment with versions 1.2.0 and 1.10.0 sort
        /// semantically, so 1.10.0 wins where string order would pick 1.2.0. Every item in that
        /// pair whose ReleaseVersion equals "1.10.0" is kept, so several tenants on the same
        /// version all stay.
        /// </summary>
        private void RestrictToHighestLatestVersionPerProjectAndEnvironment(DashboardResource userBoard)
        {
            var groupedByProjectAndEnvironment = userBoard.Items.GroupBy(ToProjectEnvironmentKey);
            var highestLatestVersionPerProjectAndEnvironment = new Dictionary<string, string>();
            foreach (var group in groupedByProjectAndEnvironment)
            {
                // First cannot throw, because GroupBy only yields groups with at least one item.
                highestLatestVersionPerProjectAndEnvironment[group.Key] = group
                        .Select(i => new {SemanticVersion = VersionFactory.CreateSemanticVersion(i.ReleaseVersion), Item = i})
                        .OrderByDescending(pair => pair.SemanticVersion)
                        .First()
                        .Item.ReleaseVersion;
            }

            // Each item's key is present, since the dictionary was built from groups of this same
            // list.
            userBoard.Items = userBoard.Items.Where(i => highestLatestVersionPerProjectAndEnvironment[ToProjectEnvironmentKey(i)] == i.ReleaseVersion).ToList();
        }

        /// <summary>
        /// Project id and environment id are concatenated with no separator.
        /// </summary>
        static string ToProjectEnvironmentKey(DashboardItemResource i) => i.ProjectId + i.EnvironmentId;

        /// <summary>
        /// The key joins the space id with the class name, so each space has its own entry. Entries
        /// live two seconds, so changes can take up to that long to appear.
        /// </summary>
        private (DashboardData, CanonicalTagNameMapper) GetCachedDashboard()
        {
            return cache.GetOrAdd(spacePartition.GetSpaceId<Release>() + "-" + nameof(DashboardBuilder), () => LoadFreshDashboard(), TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// With no release ids this loads the full dashboard for the cache; with ids it restricts
        /// items to those releases.
        /// </summary>
        private (DashboardData, CanonicalTagNameMapper) LoadFreshDashboard(params string[] releaseIds)
        {
            log.Trace("Loading the system-wide dashboard");

            IEnumerable<DashboardItem> dashboardItems;
            List<(ProjectGroup, ReferenceCollection)> projectGroupsWithEnvironmentIds;
            List<(Project, ReferenceCollection)> projectsWithEnvironmentIds;
            List<DeploymentEnvironment> environments;
            List<(Tenant, ReferenceCollection)> tenants;
            CanonicalTagNameMapper canonicalTagNameMapper;

            IReadOnlyList<DeploymentEnvironment> allEnvironments;
            IReadOnlyList<Project> allProjects;
            IReadOnlyList<ProjectGroup> allProjectGroups;
            IReadOnlyList<Lifecycle> allLifecycles;
            IReadOnlyList<Tenant> allTenants;
            IReadOnlyList<Channel> allChannels;
            IReadOnlyList<TagSet> allTagSets;

            // The transaction only reads seven cached tables, as a user with all permissions, so
            // nothing here reflects the caller's rights. It is disposed before any processing
            // starts.
            using (var tx = relationalStore.BeginTransaction(RetriableOperation.Multi, "DashboardBuilder"))
            {
                var queryExecutor = tx.AsUserWithAllPermissions();
                (allEnvironments, allProjects, allProjectGroups, allLifecycles, allTenants, allChannels, allTagSets) = relationalStore.FullTableCache.ForReadingOnly.Get<DeploymentEnvironment, Project, ProjectGroup, Lifecycle, Tenant, Channel, TagSet>(queryExecutor);
            }

            //We need to load the tag sets to map them

            canonicalTagNameMapper = new CanonicalTagNameMapper(new DocumentList<TagSet>(allTagSets));
            // Lifecycle id to phase view, built once and shared by the per-project and per-group
            // environment calculations. GetEnvironmentIds indexes it directly, so a lifecycle id
            // missing here throws KeyNotFoundException.
            var phaseViewsById = allLifecycles.ToDictionary(l => l.Id, l => l.BuildPhaseView(allEnvironments));

            //load up all the projects with a reference collection of environmentIds like we used to
            projectsWithEnvironmentIds = allProjects
                .OrderBy(p => p.Name)
                .Select(project =>
                {
                    // Passing only this project limits the result to its own lifecycle and its
                    // channels' lifecycles. First throws if the project's group is not among the
                    // loaded groups.
                    var environmentIds = GetEnvironmentIds(allProjectGroups.First(pg => project.ProjectGroupId == pg.Id), phaseViewsById, new[] {project}, allEnvironments, allChannels);
                    return (project, environmentIds);
                })
                .ToList();

            // Environments are ordered by SortOrder, projects and tenants by name; project groups
            // keep load order.
            environments = allEnvironments.OrderBy(p => p.SortOrder).ToList();

            //same with project groups
            projectGroupsWithEnvironmentIds = allProjectGroups
                .Select(projectGroup =>
                {
                    // All projects are passed here; GetEnvironmentIds narrows them to this group's
                    // members.
                    var environmentIds = GetEnvironmentIds(projectGroup,
                        phaseViewsById,
                        allProjects.ToList(),
                        allEnvironments,
                        allChannels);
                    return (projectGroup, environmentIds);
                })
                .ToList();

            // Tag ids become canonical tag names, falling back to the raw id when the mapper
            // returns null. A tenant with null TenantTags gets a null collection through the
            // null-conditional call.
            tenants = allTenants
                .OrderBy(t => t.Name)
                .Select(tenant =>
                    (tenant, TenantTags: tenant.TenantTags?.Select(tt => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(tt) ?? tt).ToReferenceCollection()))
                .ToList();

            IEnumerable<DashboardItem> items;
            if (!releaseIds.Any()) 
                items = dashboard.Get(false).UnrestrictedItems;
            else
                items = dashboard.GetAdditionallyGroupedByRelease().UnrestrictedItems.Where(i => releaseIds.Contains(i.ReleaseId));

            // With multi-tenancy on, the newest items come first; otherwise items are ordered by
            // id.
            items = isMultiTenancyEnabledProvider.IsMultiTenancyEnabled ? items.OrderByDescending(i => i.Created) : items.OrderBy(i => i.Id);
            // Materialised so the cached data does not re-run the dashboard query each time it is
            // enumerated.
            dashboardItems = items.ToList();

            return (new DashboardData(projectsWithEnvironmentIds, environments, projectGroupsWithEnvironmentIds, tenants, dashboardItems), canonicalTagNameMapper);
        }

        /// <summary>
        /// Collects the lifecycles of the group's projects plus the non-null lifecycles of those
        /// projects' channels, with Union removing repeated lifecycle ids. It then concatenates
        /// each lifecycle's allowed environments. Example: project A on lifecycle L1 with a channel
        /// on L2 yields L1's environments followed by L2's.
        /// </summary>
        static ReferenceCollection GetEnvironmentIds(IDocument projectGroup, IDictionary<string, PhaseView> phaseViewsById, IList<Project> allProjects, IReadOnlyCollection<DeploymentEnvironment> allEnvironments, IEnumerable<Channel> allChannels)
        {
            // Filtering by group still applies when a single project is passed, so that project
            // must belong to the given group.
            var projectsInGroup = allProjects.Where(p => p.ProjectGroupId == projectGroup.Id).ToList();
            var lifecycleIds = projectsInGroup.Select(p => p.LifecycleId);
            var projectsLookup = projectsInGroup.ToLookup(p => p.Id);
            var all = lifecycleIds.Union(allChannels.Where(c => c.LifecycleId != null && projectsLookup.Contains(c.ProjectId)).Select(c => c.LifecycleId))
                .Select(lifecycleId => new {lifecycleId, phaseView = phaseViewsById[lifecycleId]})
                .Select(a => a.phaseView.GetAllowedEnvironments(allEnvironments))
                .SelectMany(e => (IEnumerable<string>)e);
            return new ReferenceCollection(all);
        }

        public void Dispose()
        {
            log.Trace("Shutting down dashboard cache...");
        }

        /// <summary>
        /// Maps filtered data to resources with self and logo links; logo URLs carry a cache-buster
        /// key made from the attachment key.
        /// </summary>
        DashboardResource CreateDashboard(DashboardData filteredDashboardData)
        {
            var dashboardResource = new DashboardResource
            {
                Projects = filteredDashboardData.ProjectsWithEnvironmentIds.Select(pwe =>
                {
                    var project = pwe.Item1;
                    return new DashboardProjectResource
                    {
                        Name = project.Name,
                        IsDisabled = project.IsDisabled,
                        ProjectGroupId = project.ProjectGroupId,
                        EnvironmentIds = pwe.Item2,
                        Id = project.Id,
                        Slug = project.Slug,
                        TenantDeploymentMode = project.TenantedDeploymentMode,
                        CanPerformUntenantedDeployment = project.TenantedDeploymentMode != TenantedDeploymentMode.TenantedOnly &&
                                                         principal.IsAuthorizedFor(Permission.DeploymentCreate, "environments-*", project.Id),
                        Links = LinkCollection.Self(UrlTemplate.Resolve(projectRoutes.Get, new { projectId = project.Id }))
                                              .Add("Logo", UrlTemplate.Resolve(projectRoutes.Logo, new { projectId = project.Id, cacheBuster = CacheBuster.MakeKey(project.LogoAttachmentKey) }))
                    };
                }).ToList(),

                Environments = filteredDashboardData.Environments.Select(e =>
                    new DashboardEnvironmentResource
                    {
                        Name = e.Name,
                        Id = e.Id,
                        Links = LinkCollection.Self(UrlTemplate.Resolve(environmentRoutes.Get, new { environmentId = e.Id }))
                    }).ToList(),
                ProjectGroups = filteredDashboardData.ProjectGroupsWithEnvironmentIds.Select(pgwe =>
                {
                    var projectGroup = pgwe.Item1;
                    return new DashboardProjectGroupResource
                    {
                        Name = projectGroup.Name,
                        Id = projectGroup.Id,
                        EnvironmentIds = pgwe.Item2,
                        Links = LinkCollection.Self(UrlTemplate.Resolve(projectGroupRoutes.Get, new { projectGroupId = projectGroup.Id }))
                    };
                }).ToList(),

                Tenants = filteredDashboardData.Tenants.Select(twts =>
                {
                    var tenant = twts.Item1;
                    return new DashboardTenantResource
                    {
                        Id = tenant.Id,
                        Name = tenant.Name,
                        ProjectEnvironments = tenant.ProjectEnvironments,
                        TenantTags = twts.Item2,
                        Links = LinkCollection.Self(UrlTemplate.Resolve(tenantRoutes.Get, new { tenantId = tenant.Id }))
                                              .Add("Logo", UrlTemplate.Resolve(tenantRoutes.Logo, new { tenantId = tenant.Id, cacheBuster = CacheBuster.MakeKey(tenant.LogoAttachmentKey) }))
                    };
                }).ToList(),

                Items = filteredDashboardData.DashboardItems.Select(item => dashboardItemConverter.Convert(item)).ToList()
            };
            return dashboardResource;
        }

        /// <summary>
        /// Each applied project, environment, tenant or tag filter increments count, which decides
        /// IsFiltered. The release id filter does not count.
        /// </summary>
        private void RemoveBasedOnConfiguration(DashboardResource dashboard, DashboardConfiguration configuration, CanonicalTagNameMapper canonicalTagNameMapper)
        {
            int count = 0;

            var includedProjectIds = new HashSet<string>(configuration.IncludedProjectIds);
            // Adds every project of the included groups. Example: IncludedProjectIds {P1} and
            // group G1 holding P2 and P3 gives {P1, P2, P3}.
            if (configuration.IncludedProjectGroupIds.Count > 0)
            {
                includedProjectIds = Octopus.CoreUtilities.Extensions.EnumerableExtensions.ToHashSet(includedProjectIds.Union(dashboard.Projects.Where(p => configuration.IncludedProjectGroupIds.Contains(p.ProjectGroupId)).Select(p => p.Id)));
            }

            // The second condition covers groups with no visible projects: the set stays empty and
            // every project, item and tenant is removed.
            if (includedProjectIds.Count > 0 || configuration.IncludedProjectGroupIds.Count > 0)
            {
                count++;

                dashboard.Projects.RemoveWhere(p => !includedProjectIds.Contains(p.Id));
                dashboard.Items.RemoveWhere(p => !includedProjectIds.Contains(p.ProjectId));
                // A tenant stays only if its ProjectEnvironments map has at least one included
                // project as a key.
                dashboard.Tenants.RemoveWhere(p => !p.ProjectEnvironments.Keys.Any(pi => includedProjectIds.Contains(pi)));

                // With exactly one project left, environment columns shrink to that project's
                // environments.
                if (dashboard.Projects.Count == 1)
                {
                    var project = dashboard.Projects.First();
                    dashboard.Environments.RemoveWhere(e => !project.EnvironmentIds.Contains(e.Id));
                }
            }

            if (configuration.IncludedEnvironmentIds.Count > 0)
            {
                count++;

                dashboard.Environments.RemoveWhere(p => !configuration.IncludedEnvironmentIds.Contains(p.Id));
                dashboard.Items.RemoveWhere(p => !configuration.IncludedEnvironmentIds.Contains(p.EnvironmentId));
            }

            // Items were already limited to these releases during the fresh load; this repeats the
            // limit on the converted list.
            if (configuration.IncludedReleaseIds.Count > 0)
            {
                dashboard.Items.RemoveWhere(p => !configuration.IncludedReleaseIds.Contains(p.ReleaseId));
            }

            // Tenant filtering removes untenanted items as well, since their TenantId is not in
            // the list.
            if (configuration.IncludedTenantIds.Count > 0)
            {
                count++;

                dashboard.Items.RemoveWhere(p => !configuration.IncludedTenantIds.Contains(p.TenantId));
                dashboard.Tenants.RemoveWhere(p => !configuration.IncludedTenantIds.Contains(p.Id));
            }

            // Needs both requested tags and a matcher; the matcher receives IncludedTenantIds,
            // which may be empty, along with canonical tag names.
            if (configuration.IncludedTenantTags.Count > 0 && tenantTagTestController != null)
            {
                count++;

                var tagsMatchResult = tenantTagTestController.MatchTenantsWithTags(configuration.IncludedTenantIds.ToArray(),
                    configuration.IncludedTenantTags.Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t) ?? t).ToArray(),
                    null);

                // A lazy query over the match result, re-evaluated for each Contains check below.
                var matchedTenants = tagsMatchResult.Where(v => v.Value.IsMatched).Select(v => v.Key);
                dashboard.Items.RemoveWhere(i => !matchedTenants.Contains(i.TenantId));
                dashboard.Tenants.RemoveWhere(t => !matchedTenants.Contains(t.Id));
            }

            dashboard.IsFiltered = count > 0;
        }

        /// <summary>
        /// Keeps a group only if some remaining project refers to it.
        /// </summary>
        private void RemoveEmptyProjectGroups(DashboardResource dashboard)
        {
            var groupsInUse = new HashSet<string>(dashboard.Projects.Select(pg => pg.ProjectGroupId));
            dashboard.ProjectGroups.RemoveWhere(pg => !groupsInUse.Contains(pg.Id));
        }

        /// <summary>
        /// Environments, projects, items and tenants are checked with the injected query executor,
        /// not the all-permissions one used during loading. Project groups are not checked
        /// themselves; only their environment ids are cut to visible environments. Several results
        /// stay lazy until CreateDashboard calls ToList.
        /// </summary>
        DashboardData FilterBasedOnPermissions(DashboardData dashboardData)
        {
            var environments = dashboardData.Environments.Where(e => permissionsQueryRestrictor.CanView(e, spacePartition, queryExecutor)).ToList();
            var filteredEnvironmentsLookup = environments.Select(e => e.Id).ToHashSet();

            var projectsWithEnvironmentIds = dashboardData.ProjectsWithEnvironmentIds
                                                    .Where(pwe => permissionsQueryRestrictor.CanView(pwe.Item1, spacePartition, queryExecutor))
                                                    .Select(pwe => (pwe.Item1, new ReferenceCollection(pwe.Item2.Intersect(filteredEnvironmentsLookup)))); // Item2 is a list of environment ids

            var projectGroupsWithEnvironmentIds = dashboardData.ProjectGroupsWithEnvironmentIds
                                                    .Select(pgwe => (pgwe.Item1, new ReferenceCollection(pgwe.Item2.Intersect(filteredEnvironmentsLookup)))); // Item2 is a list of environment ids

            var dashboardItems = dashboardData.DashboardItems
                .Where(i => permissionsQueryRestrictor.CanView(i, spacePartition, queryExecutor));

            var tenants = dashboardData.Tenants
                .Where(t => permissionsQueryRestrictor.CanView(t.Item1, spacePartition, queryExecutor));

            return new DashboardData(projectsWithEnvironmentIds, environments, projectGroupsWithEnvironmentIds, tenants, dashboardItems);
        }

        /// <summary>
        /// Holds the five dashboard collections. From LoadFreshDashboard they are lists; from
        /// FilterBasedOnPermissions some are deferred queries that run again on each enumeration.
        /// </summary>
        class DashboardData
        {
            public DashboardData(IEnumerable<(Project Project, ReferenceCollection EnvironmentIds)> projectsWithEnvironmentIds,
                IEnumerable<DeploymentEnvironment> environments,
                IEnumerable<(ProjectGroup Item1, ReferenceCollection Item2)> projectGroupsWithEnvironmentIds,
                IEnumerable<(Tenant Tenant, ReferenceCollection TenantTags)> tenants,
                IEnumerable<DashboardItem> dashboardItems)
            {
                ProjectsWithEnvironmentIds = projectsWithEnvironmentIds;
                Environments = environments;
                ProjectGroupsWithEnvironmentIds = projectGroupsWithEnvironmentIds;
                Tenants = tenants;
                DashboardItems = dashboardItems;
            }

            public IEnumerable<(Project Project, ReferenceCollection EnvironmentIds)> ProjectsWithEnvironmentIds { get; }

            public IEnumerable<DeploymentEnvironment> Environments { get; }

            public IEnumerable<(ProjectGroup ProjectGroup, ReferenceCollection EnvironmentIds)> ProjectGroupsWithEnvironmentIds { get; }

            public IEnumerable<(Tenant Tenant, ReferenceCollection TenantTags)> Tenants { get; }

            public IEnumerable<DashboardItem> DashboardItems { get; }
        }
    }
}
