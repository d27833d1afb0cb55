/*
 * Builds the dashboard the current user sees. It loads source data, fresh when the configuration
 * names specific releases and cached otherwise, and drops anything the user cannot view. It then
 * maps what is left into resource objects with API links and trims those objects by the
 * configuration's project, environment, release and tenant filters. Order matters: permission
 * filtering runs before mapping, configuration filtering works on the mapped lists, empty project
 * groups are removed only after projects are trimmed, and the highest-version restriction runs
 * last on whatever items remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Dashboard.ExternalDashboard;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using Octopus.Versioning.Octopus;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Dashboard.DashboardBuilder
{
    public class DashboardResourceFactory : IDashboardResourceFactory
    {
        private readonly IDashboardResourceSourceDataFactory dashboardResourceSourceDataFactory;
        private readonly DashboardItemConverter dashboardItemConverter;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IOctopusDbContextProvider dbContextProvider;
        private readonly TenantTagMatcher tenantTagMatcher;

        /// <summary>
        /// One shared parser, used only to compare release version strings when picking the highest
        /// version per project and environment.
        /// </summary>
        private static readonly OctopusVersionParser OctopusVersionParser = new();

        public DashboardResourceFactory(
            IDashboardResourceSourceDataFactory dashboardResourceSourceDataFactory,
            DashboardItemConverter dashboardItemConverter,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IOctopusQueryExecutor queryExecutor,
            IOctopusDbContextProvider dbContextProvider,
            TenantTagMatcher tenantTagMatcher)
        {
            this.dashboardResourceSourceDataFactory = dashboardResourceSourceDataFactory;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
            this.queryExecutor = queryExecutor;
            this.dbContextProvider = dbContextProvider;
            this.tenantTagMatcher = tenantTagMatcher;
            this.dashboardItemConverter = dashboardItemConverter;
        }

        /// <summary>
        /// Returns a new DashboardResource for one request. Each step changes that same instance in
        /// place, so later steps only see what earlier steps kept.
        /// </summary>
        public async Task<DashboardResource> CreateForCurrentUser(Model.Dashboards.DashboardConfiguration configuration, bool highestLatestVersionPerProjectAndEnvironment, 
            bool includePreviousSuccessfulItems, bool includeEmptyProjectGroups, CancellationToken cancellationToken)
        {
            DashboardResourceSourceData dashboardResourceSourceData;
            
            //Use fresh dataset when we are looking up report results.
            if (configuration.IncludedReleaseIds.Any())
            {
                // The configured release ids are passed to the loader so that the items for those
                // exact releases are loaded.
                dashboardResourceSourceData =
                    await dashboardResourceSourceDataFactory.LoadFresh(configuration.IncludedReleaseIds.ToArray(), includePreviousSuccessfulItems, cancellationToken);
            }
            else
            {
                dashboardResourceSourceData = await dashboardResourceSourceDataFactory.LoadCached(includePreviousSuccessfulItems, cancellationToken);
            }
            
            // Permission filtering comes before mapping. This means link building and the
            // per-environment deployment access checks in CreateDashboard only run for visible
            // projects and viewable environments.
            var filteredDashboardResourceSourceDataData = FilterBasedOnPermissions(dashboardResourceSourceData);

            var userBoard = CreateDashboard(configuration.SpaceId, filteredDashboardResourceSourceDataData);

            await RemoveBasedOnConfiguration(userBoard, configuration, cancellationToken);

            // The limit is only copied onto the resource; no projects are cut off here.
            userBoard.ProjectLimit = configuration.ProjectLimit;

            if (!includeEmptyProjectGroups)
            {
                // Runs after configuration filtering, so a group whose projects were all removed
                // by project, tag or group filters is also dropped.
                RemoveEmptyProjectGroups(userBoard);
            }

            if (highestLatestVersionPerProjectAndEnvironment)
            {
                // Runs last, so only items that passed the permission and configuration filters
                // compete for the highest version.
                RestrictToHighestLatestVersionPerProjectAndEnvironment(userBoard);
            }

            return userBoard;
        }

        /// <summary>
        /// Groups items by project and environment, parses each ReleaseVersion, and records the
        /// version string of the highest-sorting one per group. Because parsed versions are
        /// compared, "1.10.0" beats "1.2.0" even though plain string order would pick "1.2.0". If
        /// several items share the top version string (for example, one per tenant), all of them
        /// are kept.
        /// </summary>
        void RestrictToHighestLatestVersionPerProjectAndEnvironment(DashboardResource userBoard)
        {
            var current = userBoard.Items.GroupBy(ToProjectEnvironmentKey);
            var highestLatestVersionPerProjectAndEnvironment = new Dictionary<string, string>();
            foreach (var r in current)
            {
                highestLatestVersionPerProjectAndEnvironment[r.Key] = r.Select(i => new
                    {
                        SemanticVersion = OctopusVersionParser.Parse(i.ReleaseVersion),
                        Item = i
                    }).OrderByDescending(pair => pair.SemanticVersion).First().Item
                    .ReleaseVersion;
            }

            // The lookup always finds the key, since the dictionary was built from these same
            // items. Items are kept by string equality with the winning version string.
            userBoard.Items = userBoard.Items
                .Where(i => highestLatestVersionPerProjectAndEnvironment[ToProjectEnvironmentKey(i)] == i.ReleaseVersion)
                .ToList();
        }

        /// <summary>
        /// The key is the raw project id value followed directly by the environment id value.
        /// Grouping and lookup both use this exact form.
        /// </summary>
        static string ToProjectEnvironmentKey(DashboardItemResource i)
        {
            return i.ProjectId.Value + i.EnvironmentId.Value;
        }

        /// <summary>
        /// Maps the permission-filtered source data into resource lists. Each project, environment,
        /// project group and tenant gets a Self link built from the space's API routes, and each
        /// dashboard item goes through the item converter.
        /// </summary>
        DashboardResource CreateDashboard(SpaceId spaceId, DashboardResourceSourceData filteredDashboardResourceSourceDataData)
        {
            var spaceRoutes = Routes.Route.Api.ForSpace(spaceId);
            var environmentRoutes = spaceRoutes.Environments;
            var projectGroupRoutes = spaceRoutes.ProjectGroups;

            var userBoard = new DashboardResource
            {
                Projects = filteredDashboardResourceSourceDataData.ProjectsWithEnvironmentIds.Select(pwe =>
                {
                    var project = pwe.project;
                    // Project routes are resolved per project from its path, and both the Self and
                    // Logo links come from them.
                    var projectRoutes = spaceRoutes.ForProject(project.Id.ToProjectPath());

                    // The logo URL carries a cacheKey made from the project.
                    // CanPerformUntenantedDeployment runs one create-access check per environment
                    // until one passes, so its cost grows with the number of environments.
                    return new DashboardProjectResource
                    {
                        Id = project.Id,
                        Name = project.Name,
                        IsDisabled = project.IsDisabled,
                        Slug = project.Slug,
                        ProjectGroupId = project.ProjectGroupId,
                        EnvironmentIds = pwe.environmentIds,
                        TenantedDeploymentMode = project.TenantedDeploymentMode,
                        Links = LinkCollection
                            .Self(projectRoutes.Get)
                            .Add("Logo", UrlTemplate.Resolve(projectRoutes.Logo, new { cacheKey = CacheBuster.MakeKey(project) })),
                        CanPerformUntenantedDeployment = CanPerformUntenantedDeployment(project, pwe.environmentIds, queryExecutor)
                    };
                }).ToList(),
                
                Environments = filteredDashboardResourceSourceDataData.Environments.Select(e => new DashboardEnvironmentResource
                {
                    Id = e.Id,
                    Name = e.Name,
                    Links = LinkCollection
                        .Self(UrlTemplate.Resolve(environmentRoutes.Get, new { id = e.Id }))
                })
                .ToList(),

                ProjectGroups = filteredDashboardResourceSourceDataData.ProjectGroupsWithEnvironmentIds.Select(pgwe =>
                    {
                        // Each project group keeps the environment id list that
                        // FilterBasedOnPermissions has already narrowed to viewable environments.
                        var projectGroup = pgwe.projectGroup;
                        return new DashboardProjectGroupResource
                        {
                            Id = projectGroup.Id,
                            Name = projectGroup.Name,
                            Links = LinkCollection
                                .Self(UrlTemplate.Resolve(projectGroupRoutes.Get, new { id = projectGroup.Id })),
                            EnvironmentIds = pgwe.environmentIds
                        };
                    })
                    .ToList(),

                Tenants = filteredDashboardResourceSourceDataData.Tenants.Select(twts => new DashboardTenantResource
                    {
                        Id = twts.tenant.Id,
                        Name = twts.tenant.Name,
                        ProjectEnvironments = twts.tenant.GetProjectEnvironments(),
                        TenantTags = new ReadOnlyReferenceCollection(twts.tenantTags),
                        Links = LinkCollection
                            .Self(UrlTemplate.Resolve(spaceRoutes.Tenants.Get, new { id = twts.tenant.Id }))
                            .Add("Logo", twts.tenant.GenerateLogoUrl()),
                        IsDisabled = twts.tenant.IsDisabled
                    })
                    .ToList(),

                Items = filteredDashboardResourceSourceDataData.DashboardItems.Select(item => dashboardItemConverter.Convert(item)).ToList()
            };
            // Items are converted one by one and are not yet narrowed to the projects or
            // environments listed above; RemoveBasedOnConfiguration does that when filters apply.
            return userBoard;
        }


        /// <summary>
        /// Returns false at once for projects in Tenanted mode, and no access checks run for them.
        /// Otherwise it returns true if the user may create a deployment of this project into at
        /// least one of the given environments. An empty environment list gives false.
        /// </summary>
        private bool CanPerformUntenantedDeployment(Project project, ReferenceCollection<DeploymentEnvironmentId> environmentIds, IOctopusQueryExecutor queryExecutor)
        {
            return project.TenantedDeploymentMode != TenantedDeploymentMode.Tenanted
                   && environmentIds.Any(environmentId =>
                       queryExecutor.GetAccessChecker<Deployment>().CanCreate(CreatePotentialDeployment(project, environmentId)).IsAllowed);
        }

        /// <summary>
        /// Builds an in-memory Deployment, with a fresh Guid-based id on each call, so the access
        /// checker can judge a create request for this project and environment. Nothing here stores
        /// it.
        /// </summary>
        private Deployment CreatePotentialDeployment(Project project, DeploymentEnvironmentId environmentId)
        {
            return new Deployment(Guid.NewGuid().ToString().ToDeploymentId(),
                project,
                new Release("Fake".ToReleaseId(), project.SpaceId, project.Id.ToProjectId(), "Fake".ToChannelId(), "0.0.0", new ReleaseDeploymentSettings(), null, null, null),
                new StaticDeploymentEnvironment(project.SpaceId, environmentId, name: "Dummy", "dummy"),
                null
            );
        }
        
        /// <summary>
        /// Narrows the board in place and sets IsFiltered when any project, environment, tenant-id
        /// or tenant-tag filter applied. The release-id filter removes items but does not count
        /// toward IsFiltered.
        /// </summary>
        private async Task RemoveBasedOnConfiguration(DashboardResource userBoard, Model.Dashboards.DashboardConfiguration configuration, CancellationToken cancellationToken)
        {
            // We will be filtering the data provided by the sourceData; so track how many times we've filtered it to see if we can set isFiltered.
            var filters = 0;
            
            // We need to get the set of project IDs that meet the criteria; which is the union of the IDs and the projects in the included groups, narrowed to the projects with the included tag.
            var includedProjectIds = new HashSet<ProjectId>(configuration.IncludedProjectIds);
            
            // Group membership is read from the mapped projects, so only projects that survived
            // permission filtering are added from the included groups.
            if (configuration.IncludedProjectGroupIds.Count > 0)
            {
                includedProjectIds = includedProjectIds
                    .Union(
                            userBoard.Projects
                                .Where(p => configuration.IncludedProjectGroupIds.Contains(p.ProjectGroupId))
                                .Select(p => p.Id.ToProjectId()))
                    .ToHashSet();
            }

            if (configuration.IncludedProjectTags.Count > 0)
            {
                var includedProjectTagIds =
                    configuration.IncludedProjectTags
                        // For each tag, get the canonical id; because it is stored as a value, but we need the string.
                        .Select(tag => tag.ToTagCanonicalId())
                        .ToArray();
                // Asks the database which projects carry any of the canonical tag ids; the result
                // is turned into ProjectId values for set comparison.
                var tagProjectIds = (await dbContextProvider.GetProjectIdsMatchingTags(includedProjectTagIds, cancellationToken))
                    .Select(id => id.ToProjectId())
                    .ToHashSet();
                
                // If there are already included projects; then we will only include the intersection of those; otherwise, we will start with the tag projects.
                includedProjectIds = includedProjectIds.Count > 0
                    ? includedProjectIds.Intersect(tagProjectIds).ToHashSet()
                    : tagProjectIds;
            }

            // The group and tag counts are checked as well as the id set. If a group or tag filter
            // matches nothing, the empty set still triggers removal of every project rather than
            // skipping the filter. Example: one included tag matching no project leaves
            // includedProjectIds empty, so all projects, items and tenants are removed.
            if (includedProjectIds.Count > 0 || configuration.IncludedProjectGroupIds.Count > 0 || configuration.IncludedProjectTags.Count > 0)
            {
                filters++;
                userBoard.Projects.RemoveWhere(p => !includedProjectIds.Contains(p.Id.ToProjectId()));
                userBoard.Items.RemoveWhere(p => !includedProjectIds.Contains(p.ProjectId));
                // A tenant stays if it is connected to at least one included project through its
                // ProjectEnvironments keys.
                userBoard.Tenants.RemoveWhere(p => !p.ProjectEnvironments.Keys.Any(pi => includedProjectIds.Contains(pi)));
                // Environments are narrowed to those used by the remaining projects only when some
                // project is left; with no projects left, the environment list is kept as it was.
                if (userBoard.Projects.Any())
                {
                    var relevantEnvironmentIds = userBoard.Projects.SelectMany(p => p.EnvironmentIds).ToHashSet();
                    userBoard.Environments.RemoveWhere(e => !relevantEnvironmentIds.Contains(e.Id.ToDeploymentEnvironmentId()));
                }
            }
            
            // We need to get the set of environment IDs that meet the criteria; which is the IDs, narrowed to the environments with the included tag.
            var includedEnvironmentIds = new HashSet<DeploymentEnvironmentId>(configuration.IncludedEnvironmentIds);
            // Mirrors the project tag step: tag-matched environments are intersected with any
            // explicit ids, or used alone when no ids were configured.
            if (configuration.IncludedEnvironmentTags.Count > 0)
            {
                var includedEnvironmentTagIds =
                    configuration.IncludedEnvironmentTags
                        // For each tag, get the canonical id; because it is stored as a value, but we need the string.
                        .Select(tag => tag.ToTagCanonicalId())
                        .ToArray();
                var tagEnvironmentIds = (await dbContextProvider.GetEnvironmentIdsMatchingTags(includedEnvironmentTagIds, cancellationToken))
                    .Select(id => id.ToDeploymentEnvironmentId())
                    .ToHashSet();
                
                // If there are already included environments; then we will only include the intersection of those; otherwise, we will start with the tag environments.
                includedEnvironmentIds = includedEnvironmentIds.Count > 0
                    ? includedEnvironmentIds.Intersect(tagEnvironmentIds).ToHashSet()
                    : tagEnvironmentIds;
            }
            
            // As with projects, an environment tag filter that matches nothing still applies and
            // removes every environment and item.
            if (includedEnvironmentIds.Count > 0 || configuration.IncludedEnvironmentTags.Count > 0)
            {
                filters++;
                // Projects and tenants are not narrowed by environment here; only the environment
                // list and the items are.
                userBoard.Environments.RemoveWhere(p => !includedEnvironmentIds.Contains(p.Id.ToDeploymentEnvironmentId()));
                userBoard.Items.RemoveWhere(p => !includedEnvironmentIds.Contains(p.EnvironmentId));
            }

            if (configuration.IncludedReleaseIds.Count > 0)
            {
                // Only items are filtered by release; projects, environments and tenants stay.
                userBoard.Items.RemoveWhere(p => !configuration.IncludedReleaseIds.Contains(p.ReleaseId));
            }
            
            if (configuration.IncludedTenantIds.Count > 0)
            {
                // Both items and the tenant list are narrowed to the configured tenant ids.
                filters++;
                userBoard.Items.RemoveWhere(p => !configuration.IncludedTenantIds.Contains(p.TenantId));
                userBoard.Tenants.RemoveWhere(p =>!configuration.IncludedTenantIds.Contains(p.Id.ToTenantId()));
            }
            
            if (configuration.IncludedTenantTags.Count > 0)
            {
                filters++;
                // The matcher is given the configured tenant ids, which may be empty, plus the tag
                // names. Each configured tag is mapped through the canonical name mapper and kept
                // as is when the mapper returns null.
                var matches = tenantTagMatcher.MatchTenantsWithTags(
                        configuration.IncludedTenantIds.ToArray(),
                        configuration.IncludedTenantTags
                            //Historically, the configuration may be referring to the Tag ID for a given tag - we need to map this to the canonical tag name so we can match tenants.
                            .Select(t => canonicalTagNameMapper.GetCanonicalTagNameFromTagId(t) ?? t)
                            .ToArray(), queryExecutor);
                // This is a deferred query, so each Contains call inside the two RemoveWhere calls
                // below enumerates the matches again.
                var matchedTenants = matches.Where(v => v.Value.IsMatched).Select(v => v.Key);

                userBoard.Items.RemoveWhere(i =>   !matchedTenants.Contains(i.TenantId));
                userBoard.Tenants.RemoveWhere(t =>  !matchedTenants.Contains(t.Id.ToTenantId()));
            }

            // IsFiltered is true if any counted filter ran, even if it removed nothing.
            userBoard.IsFiltered = filters > 0;
        }

        /// <summary>
        /// A group is kept only if at least one remaining project points to its id.
        /// </summary>
        void RemoveEmptyProjectGroups(DashboardResource dashboard)
        {
            var groupsInUse = new HashSet<string>(dashboard.Projects.Select(pg => pg.ProjectGroupId));
            dashboard.ProjectGroups.RemoveWhere(pg => !groupsInUse.Contains(pg.Id));
        }

        /// <summary>
        /// Returns new source data holding only what the current user may view. Environments are
        /// checked first, and every project's and project group's environment id list is then
        /// intersected with the viewable ones. Items and tenants are each checked on their own.
        /// </summary>
        DashboardResourceSourceData FilterBasedOnPermissions(DashboardResourceSourceData dashboardResourceSourceDataData)
        {
            var filteredEnvironments = dashboardResourceSourceDataData.Environments.Where(e => queryExecutor.GetAccessChecker<StaticDeploymentEnvironment>().CanView(e).IsAllowed).ToList();
            
            // The set of viewable environment ids that Filter intersects against.
            var filteredEnvironmentsLookup = new ReferenceCollection<DeploymentEnvironmentId>(filteredEnvironments.Select(e => e.Id.ToDeploymentEnvironmentId()));

            var filteredProjects = dashboardResourceSourceDataData.ProjectsWithEnvironmentIds
                .Where(pwe => queryExecutor.GetAccessChecker<Project>().CanView(pwe.Item1).IsAllowed)
                .Select(pwe => (pwe.Item1, Filter(pwe.Item2)))
                .ToArray();

            // A project group is kept if the user can view it, or if it holds at least one
            // viewable project, so visible projects are not left without their group.
            var projectGroupIdsForFilteredProjects = filteredProjects.Select(pwe => pwe.Item1.ProjectGroupId).ToHashSet();

            var filteredProjectGroups = dashboardResourceSourceDataData.ProjectGroupsWithEnvironmentIds
                .Where(pgwe => queryExecutor.GetAccessChecker<ProjectGroup>().CanView(pgwe.Item1).IsAllowed ||
                               projectGroupIdsForFilteredProjects.Contains(pgwe.Item1.Id))
                .Select(pgwe => (pgwe.Item1, Filter(pgwe.Item2)))
                .ToArray();

            // Each item gets its own view check; the project and environment filtering above does
            // not affect this list.
            var filteredDashboardItems = dashboardResourceSourceDataData.DashboardItems.Where(i => queryExecutor.GetAccessChecker<DashboardItem>().CanView(i).IsAllowed).ToArray();
            var filteredTenant = dashboardResourceSourceDataData.Tenants
                .Where(t => queryExecutor.GetAccessChecker<Tenant>().CanView(t.Item1).IsAllowed)
                .ToArray();
            
            return new DashboardResourceSourceData(filteredProjects, filteredEnvironments, filteredProjectGroups, filteredTenant, filteredDashboardItems);

            // Copies the set before IntersectWith so the source data's own collections, which may
            // be shared through LoadCached, are left unchanged.
            ReferenceCollection<DeploymentEnvironmentId> Filter(ReferenceCollection<DeploymentEnvironmentId> environmentIds)
            {
                var environmentIdsCopy = new ReferenceCollection<DeploymentEnvironmentId>(environmentIds);
                environmentIdsCopy.IntersectWith(filteredEnvironmentsLookup);
                return environmentIdsCopy;
            }
        }
    }
}
