/*
 * Builds one page of the deployment freeze overview. It counts every stored freeze, narrows them
 * by name in the store query, then by project, tenant, environment and status in memory, and sorts
 * and pages the result. Project, tenant and environment records are then looked up across all
 * space partitions, but only for ids scoped by the freezes on that page. Scopes whose records are
 * not among the returned ones are left out of each freeze's summary and raise its
 * missing-resources flag. The same looked-up records fill the filter option lists, and the
 * injected clock drives every status and schedule calculation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
using Octopus.Core.Features.DeploymentFreezes.Mapping;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Time;

namespace Octopus.Core.Features.DeploymentFreezes.Bff
{
    public class GetDeploymentFreezeOverviewBffRequestHandler : IHandleRequest<GetDeploymentFreezeOverviewBffRequest, GetDeploymentFreezeOverviewBffResponse>
    {
        readonly IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectsDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentsDocumentStore;
        /// <summary>
        /// Supplies the current time for each freeze's status, which the status filter, the sort
        /// order and the returned Status all depend on, and for the current or upcoming recurring
        /// schedule dates.
        /// </summary>
        readonly IClock clock;

        public GetDeploymentFreezeOverviewBffRequestHandler(IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectsDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentsDocumentStore,
            IClock clock)
        {
            this.deploymentFreezeDocumentStore = deploymentFreezeDocumentStore;
            this.projectsDocumentStore = projectsDocumentStore;
            this.tenantsDocumentStore = tenantsDocumentStore;
            this.environmentsDocumentStore = environmentsDocumentStore;
            this.clock = clock;
        }

        /// <summary>
        /// Paging happens before any lookups, so the projects, tenants and environments in both the
        /// summaries and the Filters lists come only from freezes on the returned page, not from
        /// the whole filtered set.
        /// </summary>
        public async Task<GetDeploymentFreezeOverviewBffResponse> Handle(GetDeploymentFreezeOverviewBffRequest request, CancellationToken cancellationToken)
        {
            var (deploymentFreezes, filteredResultCount, totalResultCount) = await GetDeploymentFreezes(request, cancellationToken);

            // Each dictionary is keyed by the plain string id, which matches the .Value of the
            // typed ids held in scopes. ToDictionary throws if a lookup returns two records with
            // the same Id.
            var userAccessibleProjects = GetProjectsForDeploymentFreezes(deploymentFreezes).ToDictionary(p => p.Id);
            var userAccessibleTenants = GetTenantsForDeploymentFreezes(deploymentFreezes).ToDictionary(p => p.Id);
            var userAccessibleEnvironments = GetEnvironmentsForDeploymentFreezes(deploymentFreezes).ToDictionary(e => e.Id);

            return new GetDeploymentFreezeOverviewBffResponse
            {
                DeploymentFreezes = deploymentFreezes.Select(deploymentFreeze =>
                {
                    // Current dates are preferred; upcoming dates are only looked up when the
                    // current ones are null. Both stay null when the freeze has no recurring
                    // schedule.
                    var scheduleDates = deploymentFreeze.RecurringSchedule?.GetCurrentScheduleDates(clock.GetUtcTime(), deploymentFreeze.StartDate, deploymentFreeze.EndDate) ?? deploymentFreeze.RecurringSchedule?.GetUpcomingScheduleDates(clock.GetUtcTime(), deploymentFreeze.StartDate, deploymentFreeze.EndDate);
                    // Computed separately from the summaries below, because those silently drop
                    // unreturned records and so cannot reveal that anything was removed.
                    var missingResources = HasMissingResources(deploymentFreeze, userAccessibleEnvironments, userAccessibleProjects, userAccessibleTenants);
                    // SpaceId is taken from the owner only when OwnerId matches a looked-up
                    // project; any other owner, or no owner, gives null.
                    return new DeploymentFreezeOverview
                    {
                        Id = deploymentFreeze.Id,
                        Name = deploymentFreeze.Name,
                        Description = deploymentFreeze.Description,
                        Start = deploymentFreeze.StartDate,
                        End = deploymentFreeze.EndDate,
                        Status = deploymentFreeze.GetStatus(clock),
                        OwnerId = deploymentFreeze.OwnerId,
                        SpaceId = deploymentFreeze.OwnerId != null && userAccessibleProjects.ContainsKey(deploymentFreeze.OwnerId) ? userAccessibleProjects[deploymentFreeze.OwnerId].SpaceId.ToString() : null,
                        Projects = new SummaryView<DeploymentFreezeScopeOverview<ProjectId>>(deploymentFreeze.ProjectEnvironmentScope.Keys
                            .Where(id => userAccessibleProjects.ContainsKey(id.Value))
                            .Select(id =>
                            {
                                // The Where above has already checked for this key, so the indexer
                                // cannot throw here. Environments under a project are filtered in
                                // the same way.
                                var project = userAccessibleProjects[id.Value];
                                var projectId = project.Id.ToProjectId();
                                return new DeploymentFreezeScopeOverview<ProjectId>
                                {
                                    Id = projectId,
                                    Name = project.Name,
                                    IsDisabled = project.IsDisabled,
                                    Environments = new SummaryView<DeploymentFreezeOverviewEnvironment>(deploymentFreeze.ProjectEnvironmentScope[id]
                                        .Where(envId => userAccessibleEnvironments.ContainsKey(envId.Value))
                                        .Select(envId =>
                                        {
                                            // Guarded by the ContainsKey check just above, as with
                                            // the project lookup.
                                            var environment = userAccessibleEnvironments[envId.Value];
                                            var deploymentEnvironmentId = environment.Id.ToDeploymentEnvironmentId();

                                            return new DeploymentFreezeOverviewEnvironment
                                            {
                                                Id = deploymentEnvironmentId,
                                                Name = environment.Name
                                            };
                                        }).ToArray())
                                };
                            }).ToArray(), 3),
                        Tenants = new SummaryView<DeploymentFreezeScopeOverview<TenantId>>(deploymentFreeze.TenantProjectEnvironmentScope
                            .GroupBy(tpe => tpe.TenantId)
                            .Where(tenantGroup => userAccessibleTenants.ContainsKey(tenantGroup.Key.Value))
                            .Select(tg =>
                            {
                                // Tuples are grouped by TenantId, so each tenant appears once and
                                // gathers environments from all its tuples. For example, (T1, P1,
                                // E1) and (T1, P2, E1) give T1 with E1 listed twice, because no
                                // Distinct is applied.
                                var tenant = userAccessibleTenants[tg.Key.Value];
                                var tenantId = tenant.Id.ToTenantId();
                                return new DeploymentFreezeScopeOverview<TenantId>
                                {
                                    Id = tenantId,
                                    Name = tenant.Name,
                                    IsDisabled = tenant.IsDisabled,
                                    Environments = new SummaryView<DeploymentFreezeOverviewEnvironment>(tg
                                        .Select(tpe => tpe.EnvironmentId)
                                        .Where(id => userAccessibleEnvironments.ContainsKey(id.Value))
                                        .Select(id =>
                                        {
                                            var environment = userAccessibleEnvironments[id.Value];
                                            var deploymentEnvironmentId = environment.Id.ToDeploymentEnvironmentId();

                                            return new DeploymentFreezeOverviewEnvironment
                                            {
                                                Id = deploymentEnvironmentId,
                                                Name = environment.Name
                                            };
                                        }).ToArray())
                                };
                            }).ToArray(), 3),
                        HasMissingResourceDueToPermissions = missingResources,
                        RecurringSchedule = deploymentFreeze.RecurringSchedule?.ToRecurringScheduleResource(scheduleDates),
                        IsUnscoped = deploymentFreeze.IsUnscoped
                    };
                }).ToArray(),
                FilteredDeploymentFreezeCount = filteredResultCount,
                TotalDeploymentFreezeCount = totalResultCount,
                Filters = new DeploymentFilterOverview
                {
                    Projects = userAccessibleProjects.Values
                        .Select(p => new ReferenceDataItem<ProjectId>
                        {
                            Id = p.Id.ToProjectId(),
                            Name = p.Name
                        })
                        .Distinct()
                        .ToArray(),
                    Tenants = userAccessibleTenants.Values
                        .Select(p => new TenantResource
                        {
                            Id = p.Id,
                            Name = p.Name,
                            IsDisabled = p.IsDisabled
                        })
                        .Distinct()
                        .ToArray(),
                    Environments = userAccessibleEnvironments.Values
                        .Select(e => new ReferenceDataItem<DeploymentEnvironmentId>
                        {
                            Id = e.Id.ToDeploymentEnvironmentId(),
                            Name = e.Name
                        })
                        .Distinct()
                        .ToArray()
                }
            };
        }

        /// <summary>
        /// Returns true when any project, tenant or environment id named in either scope is missing
        /// from the matching looked-up dictionary. Ids are compared as strings. If an environment
        /// E2 is scoped but only E1 was returned, the result is true. A freeze with empty scopes
        /// gives true from every All call, so the result is false.
        /// </summary>
        bool HasMissingResources(DeploymentFreeze deploymentFreeze,
            IDictionary<string, StaticDeploymentEnvironment> userAccessibleEnvironments,
            IDictionary<string, Project> userAccessibleProjects,
            IDictionary<string, Tenant> userAccessibleTenants)
        {
            // A null or empty tenant scope yields no ids rather than throwing. Projects and
            // environments named inside tenant tuples are checked too, not only the tenant ids.
            var deploymentFreezeTenantIds = deploymentFreeze.TenantProjectEnvironmentScope.IsNullOrEmpty() ? Enumerable.Empty<string>() : deploymentFreeze.TenantProjectEnvironmentScope.Select(t => t.TenantId.ToString()).Distinct();
            var deploymentFreezeProjectIdsFromScopes = deploymentFreeze.TenantProjectEnvironmentScope.IsNullOrEmpty() ? Enumerable.Empty<string>() : deploymentFreeze.TenantProjectEnvironmentScope.Select(t => t.ProjectId.ToString()).Distinct();
            // Project ids from both scope kinds are merged, so a project that appears only inside
            // a tenant tuple is still checked.
            var deploymentFreezeProjectIds = deploymentFreezeProjectIdsFromScopes.Union(deploymentFreeze.ProjectEnvironmentScope.Keys.Select(p => p.Value.ToString())).Distinct();
            var deploymentFreezeEnvironmentIdsFromScopes = deploymentFreeze.TenantProjectEnvironmentScope.IsNullOrEmpty() ? Enumerable.Empty<string>() : deploymentFreeze.TenantProjectEnvironmentScope.Select(t => t.EnvironmentId.ToString()).Distinct();
            var deploymentFreezeEnvironmentIds = deploymentFreeze.ProjectEnvironmentScope.Values.SelectMany(envs => envs.Select(e => e.ToString())).Union(deploymentFreezeEnvironmentIdsFromScopes).Distinct();

            return !deploymentFreezeEnvironmentIds.All(envId => userAccessibleEnvironments.Keys.Contains(envId)) ||
                   !deploymentFreezeProjectIds.All(projectId => userAccessibleProjects.Keys.Contains(projectId)) ||
                   !deploymentFreezeTenantIds.All(tenantId => userAccessibleTenants.Keys.Contains(tenantId));
        }

        /// <summary>
        /// Returns the page of freezes, the count after all filters, and the count of every stored
        /// freeze before any filter.
        /// </summary>
        async Task<(List<DeploymentFreeze>, int, int)> GetDeploymentFreezes(GetDeploymentFreezeOverviewBffRequest request, CancellationToken cancellationToken)
        {
            var baseQuery = deploymentFreezeDocumentStore.Query();
            // Counted before the name filter is applied, so the total ignores every request
            // filter.
            var totalResultCount = await baseQuery.CountAsync(cancellationToken);
            var query = baseQuery.FilterByPartialName(request.FilterByName);

            // Only the name filter runs in the store query. Every freeze matching it is loaded,
            // and the remaining filters are applied in memory one after another, so a freeze must
            // pass all of them.
            var filteredDeploymentFreezes = await query.ToListAsync(cancellationToken);
            filteredDeploymentFreezes = FilterByProjectIds(filteredDeploymentFreezes, request.FilterByProjects).ToList();
            filteredDeploymentFreezes = FilterByTenantIds(filteredDeploymentFreezes, request.FilterByTenants).ToList();
            filteredDeploymentFreezes = FilterByEnvironmentIds(filteredDeploymentFreezes, request.FilterByEnvironments).ToList();
            filteredDeploymentFreezes = FilterByStatus(filteredDeploymentFreezes, request.FilterByStatus).ToList();

            // A null PageNumber or PageSize makes the product null, which gives a skip of 0. For
            // example, page 3 with size 20 skips 40. A missing PageSize takes everything. A
            // negative skip, such as page 0, is treated by Skip as 0.
            var skip = (request.PageNumber - 1) * request.PageSize ?? 0;
            var take = request.PageSize ?? int.MaxValue;
            // Taken before Skip and Take, so the filtered count covers every page.
            var filteredResultCount = filteredDeploymentFreezes.Count;
            // Array position sets the primary sort order. A status not in this list gets IndexOf
            // -1 and sorts before Active.
            var statusSortOrder = new[]
            {
                "Active",
                "Scheduled",
                "Expired",
                "Unscoped"
            };

            // Ties within a status are ordered by start date and then by name, which keeps page
            // boundaries stable between requests for the same data.
            var paginatedResults = filteredDeploymentFreezes
                .OrderBy(df => Array.IndexOf(statusSortOrder, df.GetStatus(clock)))
                .ThenBy(df => df.StartDate)
                .ThenBy(df => df.Name)
                .Skip(skip)
                .Take(take)
                .ToList();

            return (paginatedResults, filteredResultCount, totalResultCount);
        }

        /// <summary>
        /// Collects ids from project keys and from tenant tuples, so a project scoped only through
        /// a tenant still has a record for SpaceId, filter options and the missing-resource check.
        /// Only returned records become dictionary keys in Handle.
        /// </summary>
        IReadOnlyList<Project> GetProjectsForDeploymentFreezes(List<DeploymentFreeze> deploymentFreezes)
        {
            var projectIds = deploymentFreezes
                .SelectMany(d => d.ProjectEnvironmentScope.Keys)
                .Select(id => id.Value)
                .Distinct()
                .ToReferenceCollection();
            var projectIdsFromTenantProjectEnvironmentScopes = deploymentFreezes
                .SelectMany(d => d.TenantProjectEnvironmentScope.Select(tpe => tpe.ProjectId))
                .Select(id => id.Value)
                .Distinct()
                .ToReferenceCollection();

            // Union already removes duplicates across the two sets.
            var uniqueProjectIds = projectIds.Union(projectIdsFromTenantProjectEnvironmentScopes).Distinct().ToList();

            // ForAllSpacePartitions lets the lookup return projects from any space, not only the
            // current one.
            return projectsDocumentStore.ForAllSpacePartitions().TryGetMany(uniqueProjectIds);
        }

        /// <summary>
        /// Tenants can appear only in tenant tuples, so this is the only source of tenant ids.
        /// </summary>
        IReadOnlyList<Tenant> GetTenantsForDeploymentFreezes(List<DeploymentFreeze> deploymentFreezes)
        {
            var tenantIds = deploymentFreezes
                .SelectMany(d => d.TenantProjectEnvironmentScope)
                .Select(tenantProjectEnvironment => tenantProjectEnvironment.TenantId.Value)
                .Distinct()
                .ToReferenceCollection();

            return tenantsDocumentStore.ForAllSpacePartitions().TryGetMany(tenantIds);
        }

        /// <summary>
        /// Environment ids come from both the project scope values and the tenant tuples, matching
        /// the two places HasMissingResources checks.
        /// </summary>
        IReadOnlyList<StaticDeploymentEnvironment> GetEnvironmentsForDeploymentFreezes(List<DeploymentFreeze> deploymentFreezes)
        {
            var projectEnvironmentIds = deploymentFreezes
                .SelectMany(d => d.ProjectEnvironmentScope.Values.SelectMany(e => e))
                .Select(id => id.Value);

            var tenantProjectEnvironmentIds = deploymentFreezes
                .SelectMany(d => d.TenantProjectEnvironmentScope)
                .Select(tpe => tpe.EnvironmentId.Value);

            var envIds = projectEnvironmentIds.Union(tenantProjectEnvironmentIds).Distinct().ToReferenceCollection();
            var environments =
                environmentsDocumentStore.ForAllSpacePartitions().TryGetMany(envIds);

            return environments;
        }

        /// <summary>
        /// A null or empty filter keeps every freeze. Otherwise a freeze passes when any requested
        /// project appears either as a key in its project scope or in any of its tenant tuples.
        /// </summary>
        IEnumerable<DeploymentFreeze> FilterByProjectIds(List<DeploymentFreeze> deploymentFreezes, ProjectId[] projectIds)
        {
            return projectIds.IsNullOrEmpty()
                ? deploymentFreezes
                : deploymentFreezes.Where(df => df.TenantProjectEnvironmentScope.Select(tpe => tpe.ProjectId).Any(id => projectIds.Contains(id)) || df.ProjectEnvironmentScope.Keys.Any(id => projectIds.Contains(id)));
        }

        /// <summary>
        /// Only tenant tuples are checked, so a freeze scoped solely by projects is excluded
        /// whenever a tenant filter is given.
        /// </summary>
        IEnumerable<DeploymentFreeze> FilterByTenantIds(List<DeploymentFreeze> deploymentFreezes, TenantId[] tenantIds)
        {
            return tenantIds.IsNullOrEmpty()
                ? deploymentFreezes
                : deploymentFreezes.Where(df => df.TenantProjectEnvironmentScope.Any(tpe => tenantIds.Contains(tpe.TenantId)));
        }

        /// <summary>
        /// A freeze passes when any requested environment appears under any of its projects or in
        /// any tenant tuple.
        /// </summary>
        IEnumerable<DeploymentFreeze> FilterByEnvironmentIds(List<DeploymentFreeze> deploymentFreezes, DeploymentEnvironmentId[] environmentIds)
        {
            return environmentIds.IsNullOrEmpty()
                ? deploymentFreezes
                : deploymentFreezes.Where(df => df.TenantProjectEnvironmentScope.Select(tpe => tpe.EnvironmentId).Any(id => environmentIds.Contains(id)) || df.ProjectEnvironmentScope.Values.SelectMany(id => id).Any(id => environmentIds.Contains(id)));
        }

        /// <summary>
        /// Statuses are matched as exact strings against GetStatus at the current clock time, so
        /// the same names used in the sort order apply here.
        /// </summary>
        IEnumerable<DeploymentFreeze> FilterByStatus(List<DeploymentFreeze> deploymentFreezes, string[] statuses)
        {
            return statuses.IsNullOrEmpty()
                ? deploymentFreezes
                : deploymentFreezes.Where(df => statuses.Contains(df.GetStatus(clock)));
        }
    }
}
