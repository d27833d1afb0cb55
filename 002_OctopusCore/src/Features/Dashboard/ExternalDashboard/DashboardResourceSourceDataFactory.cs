/*
 * Builds the data behind the external dashboard: every project, project group, tenant and
 * environment in the current space, plus dashboard items, with each project paired with the
 * environment ids its lifecycles can reach. LoadCached stores a short-lived memory-cache entry
 * keyed on the space id and the flag, and fills it by calling LoadFresh with no release filter.
 * LoadFresh reads whole tables through full-table caches with all permissions. It asks the nested
 * EnvironmentsData, built from lifecycles, environments and lifecycle-type channels, for each
 * project's environment ids, and merges those into per-group sets. Dashboard items come either
 * from the plain dashboard or from a release-grouped view filtered by release ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.Dashboard.InternalDashboard;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Serilog;

namespace Octopus.Core.Features.Dashboard.ExternalDashboard
{
    /// <summary>
    /// Holds only injected services and stores and keeps no mutable state of its own, so calls
    /// share nothing except the memory cache.
    /// </summary>
    class DashboardResourceSourceDataFactory : IDashboardResourceSourceDataFactory
    {
        private readonly ILogger logger;
        private readonly IIsMultiTenancyEnabledProvider isMultiTenancyEnabledProvider;
        private readonly IDashboard dashboard;
        private readonly IMemoryCache cache;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        private readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
        private readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        private readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        /// <summary>
        /// Only LoadCached reads this, to scope its cache key to the current space; LoadFresh does
        /// not depend on it.
        /// </summary>
        private readonly Lazy<ISpacePartition> spacePartition;

        public DashboardResourceSourceDataFactory(ILogger logger,
            Lazy<ISpacePartition> spacePartition,
            IIsMultiTenancyEnabledProvider isMultiTenancyEnabledProvider,
            IDashboard dashboard,
            IMemoryCache cache,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore)
        {
            this.logger = logger;
            this.cache = cache;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.spacePartition = spacePartition;
            this.isMultiTenancyEnabledProvider = isMultiTenancyEnabledProvider;
            this.dashboard = dashboard;
        }

        public async Task<DashboardResourceSourceData> LoadCached(bool includePreviousSuccessfulItems, CancellationToken cancellationToken)
        {
            // For a space id S and flag true the key is
            // "S-DashboardResourceSourceDataFactory-True". The flag is part of the key because the
            // two settings draw different item sets from the dashboard.
            var key = $"{spacePartition.Value.GetSpaceId()}-{nameof(DashboardResourceSourceDataFactory)}-{includePreviousSuccessfulItems}";
            return await cache.GetOrCreateAsync(key, async entry =>
            {
                // No point polling the database too often as this doesn't change much
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(2);
                // The cached path always passes an empty release list, so it takes the
                // includePreviousSuccessfulItems branch. Release-filtered loads never go through
                // the cache.
                return await LoadFresh(Array.Empty<ReleaseId>(), includePreviousSuccessfulItems, cancellationToken);
            });
        }

        /// <summary>
        /// An empty releaseIds means the whole dashboard. A non-empty list means release-grouped
        /// items restricted to those ids, and includePreviousSuccessfulItems is then not used.
        /// </summary>
        public async Task<DashboardResourceSourceData> LoadFresh(IReadOnlyList<ReleaseId> releaseIds, bool includePreviousSuccessfulItems, CancellationToken cancellationToken)
        {
            logger.Verbose("Loading the system-wide dashboard");

            // Reads run with all permissions rather than the caller's, so the result is not
            // narrowed to what the current user may see.
            var allProjects = await projectDocumentStore.AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query()
                .ToListAsync(cancellationToken);
            var allProjectGroups = await projectGroupDocumentStore.WithQueryOptions(QueryOptions.AsUserWithAllPermissions())
                .WithFullTableCache()
                .Query()
                .ToListAsync(cancellationToken);
            var allTenants = await tenantDocumentStore.AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query()
                .ToListAsync(cancellationToken);

            // Built once per call so each lifecycle's environment list is computed at most once
            // and shared by every project that uses it.
            var environmentsData = await GetEnvironmentData(cancellationToken);
            var projectsWithEnvironmentIds = allProjects
                .OrderBy(p => p.Name)
                .Select(project =>
                {
                    var environmentIds = environmentsData.GetEnvironmentIds(project);
                    return (project, environmentIds);
                }).ToList();
            // Environments are sorted by SortOrder, projects and tenants by name, while project
            // groups keep the order the store returned.
            var environments = environmentsData.AllEnvironments.OrderBy(p => p.SortOrder).ToList();
            var projectGroupsWithEnvironmentIds = allProjectGroups
                .Select(projectGroup =>
                {
                    // A group's set is the union of its projects' sets, and a group with no
                    // projects gets an empty collection. For example, projects with {E1,E2} and
                    // {E2,E3} give the group {E1,E2,E3}.
                    var environmentIdsForAllProjectsInGroup = projectsWithEnvironmentIds
                        .Where(p => p.project.ProjectGroupId == projectGroup.Id)
                        .SelectMany(p => p.environmentIds);

                    // Its easier to just re-use ReferenceCollection for a few reasons:
                    // 1. It handles deduping
                    // 2. It can be easier to serialize when if ever sent over BFF response (newtonsoft JSON serializer handles it fine)
                    return (projectGroup, new ReferenceCollection<DeploymentEnvironmentId>(environmentIdsForAllProjectsInGroup));
                }).ToList();
            var tenants = allTenants.OrderBy(t => t.Name)
                .Select(tenant =>
                {
                    // Each tag id is mapped to its canonical name. When the mapper returns null
                    // the raw id is kept, so tags it cannot map still appear.
                    var tenantTagIdentifiersReferenceCollection = tenant.GetTenantTags()
                        .Select(tt => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(tt) ?? tt).ToReferenceCollection();
                    return (tenant, tenantTagIdentifiersReferenceCollection);
                }).ToList();

            // Contains is a linear scan of releaseIds for each item, so the filter's cost grows
            // with items times requested releases.
            var dashboardItems = !releaseIds.Any()
                ? dashboard.Get(includePreviousSuccessfulItems).UnrestrictedItems
                : dashboard.GetAdditionallyGroupedByRelease().UnrestrictedItems.Where(i => releaseIds.Contains(i.ReleaseId));

            // With multi-tenancy on, items are newest first by Created; otherwise they are
            // ascending by Id. The ordering stays deferred until the ToList below materialises it
            // once.
            dashboardItems = await isMultiTenancyEnabledProvider.IsMultiTenancyEnabled(cancellationToken)
                ? dashboardItems.OrderByDescending(i => i.Created)
                : dashboardItems.OrderBy(i => i.Id);

            var unrestrictedItems = dashboardItems.ToList();
            return new DashboardResourceSourceData(projectsWithEnvironmentIds, environments, projectGroupsWithEnvironmentIds, tenants, unrestrictedItems);
        }

        private async Task<EnvironmentsData> GetEnvironmentData(CancellationToken cancellationToken)
        {
            var allLifecycles = await lifecycleDocumentStore.AsUserWithAllPermissions().WithFullTableCache().Query().ToListAsync(cancellationToken);
            var allEnvironments = await deploymentEnvironmentDocumentStore.AsUserWithAllPermissions().WithFullTableCache().Query().ToListAsync(cancellationToken);
            // Only channels of type Lifecycle are loaded, so other channel types add no
            // environments to any project.
            var allChannels = await channelDocumentStore.AsUserWithAllPermissions().WithFullTableCache().Query().Where(x => x.Type == ChannelType.Lifecycle).ToListAsync(cancellationToken);
            return new EnvironmentsData(allLifecycles, allEnvironments, allChannels);
        }

        /// <summary>
        /// Maps a project to the environments reachable through its own lifecycle and through the
        /// lifecycles of its lifecycle-type channels.
        /// </summary>
        class EnvironmentsData
        {
            /// <summary>
            /// Entries can be null when a channel's lifecycle id matches no loaded lifecycle;
            /// GetEnvironmentIds skips those.
            /// </summary>
            private readonly ILookup<ProjectId, LifecycleId> projectLifecyclesFromChannels;
            private readonly IReadOnlyDictionary<LifecycleId, Lazy<IReadOnlyCollection<DeploymentEnvironmentId>>> environmentsByLifeCycle;

            public EnvironmentsData(
                IReadOnlyList<Lifecycle> allLifecycles,
                IReadOnlyCollection<StaticDeploymentEnvironment> allEnvironments,
                IReadOnlyCollection<Channel> allChannels)
            {
                AllEnvironments = allEnvironments;
                // Channels without a LifecycleId are dropped. The rest are matched with IsMatch,
                // and a miss yields null instead of throwing.
                projectLifecyclesFromChannels = allChannels.Where(c => c.LifecycleId != null).ToLookup(c => c.ProjectId, c =>
                {
                    var matchingLifecycle = allLifecycles.FirstOrDefault(l => l.IsMatch(c.LifecycleId));
                    return matchingLifecycle == null ? null : matchingLifecycle.Id.ToLifecycleId();
                });

                // Wrapping each list in Lazy means BuildPhaseView runs only for lifecycles some
                // project actually reaches, and at most once each. ToDictionary throws if two
                // lifecycles map to the same id.
                environmentsByLifeCycle = allLifecycles.ToDictionary(l => l.Id.ToLifecycleId(), l => new Lazy<IReadOnlyCollection<DeploymentEnvironmentId>>(() => 
                    l.BuildPhaseView(allEnvironments).SelectMany(phase => phase.GetAllDeploymentTargets()).ToArray()));
            }

            public IReadOnlyCollection<StaticDeploymentEnvironment> AllEnvironments { get; }

            public ReferenceCollection<DeploymentEnvironmentId> GetEnvironmentIds(Project project)
            {
                var environmentIds = new ReferenceCollection<DeploymentEnvironmentId>();
                // The dictionary indexer requires the project's own lifecycle to be among the
                // loaded lifecycles; a missing one throws KeyNotFoundException, because this
                // lookup has no null guard.
                environmentIds.AddRange(environmentsByLifeCycle[project.LifecycleId.ToLifecycleId()].Value);
                // Indexing an ILookup with a project that has no channels yields an empty
                // sequence, so the loop simply does nothing.
                foreach (var lifecycleId in projectLifecyclesFromChannels[project.Id.ToProjectId()])
                {
                    if (lifecycleId == null)
                        continue;
                    // Environments reached by both the project lifecycle and a channel lifecycle
                    // collapse into one entry, so the result holds each id once.
                    environmentIds.AddRange(environmentsByLifeCycle[lifecycleId].Value);
                }
                return environmentIds;
            }
        }
    }
}
