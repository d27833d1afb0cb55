/*
 * Builds the detail view of one deployment freeze. Handle first loads the freeze through
 * GetDeploymentFreeze, which throws when it is absent. It then resolves the project, tenant and
 * environment ids in the freeze's two scopes into names, space ids and logo links, and for a
 * recurring freeze computes the schedule dates to show. Each scope builder batch-fetches the
 * referenced documents across all space partitions into dictionaries, then walks the scope and
 * silently omits any entry whose document was not returned. The injected clock supplies the
 * current time for both the status and the schedule dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
using Octopus.Core.Features.DeploymentFreezes.Mapping;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Time;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.DeploymentFreezes.Bff
{
    /// <summary>
    /// Serves the request through read-only document stores only, so handling it never changes
    /// stored data.
    /// </summary>
    public class GetDeploymentFreezeDetailBffRequestHandler : IHandleRequest<GetDeploymentFreezeDetailBffRequest, GetDeploymentFreezeDetailBffResponse>
    {
        /// <summary>
        /// The freeze store is keyed by DeploymentFreezeId, while the other three stores take the
        /// plain string value of an id, which is why the scope builders pass `.Value` to them.
        /// </summary>
        readonly IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectsDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;
        readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentsDocumentStore;
        /// <summary>
        /// Current-time source for the freeze status and for the recurring schedule calculations in
        /// Handle.
        /// </summary>
        readonly IClock clock;

        public GetDeploymentFreezeDetailBffRequestHandler(IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> deploymentFreezeDocumentStore,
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

        public async Task<GetDeploymentFreezeDetailBffResponse> Handle(GetDeploymentFreezeDetailBffRequest request, CancellationToken cancellationToken)
        {
            // Any missing or owner-mismatched freeze ends the request here with
            // EntityNotFoundException, before any scope lookups run.
            var deploymentFreeze = await GetDeploymentFreeze(request, cancellationToken);

            // Both scope builders run synchronously despite their names and return
            // already-materialised arrays.
            var projectScopeDetails = GetProjectSummariesAsync(deploymentFreeze);
            var tenantScopeDetails = GetTenantSummariesAsync(deploymentFreeze);

            // The current-window dates are preferred, and the upcoming dates are computed only
            // when GetCurrentScheduleDates yields null. A freeze without a RecurringSchedule
            // leaves this value null, and the recurring schedule resource in the response is then
            // null too.
            var upcomingScheduleDates = deploymentFreeze.RecurringSchedule?.GetCurrentScheduleDates(clock.GetUtcTime(), deploymentFreeze.StartDate, deploymentFreeze.EndDate)
                                        ?? deploymentFreeze.RecurringSchedule?.GetUpcomingScheduleDates(clock.GetUtcTime(), deploymentFreeze.StartDate, deploymentFreeze.EndDate);

            return new GetDeploymentFreezeDetailBffResponse(deploymentFreeze.Id,
                                                            deploymentFreeze.Name,
                                                            deploymentFreeze.GetStatus(clock),
                                                            deploymentFreeze.StartDate,
                                                            deploymentFreeze.EndDate,
                                                            projectScopeDetails,
                                                            tenantScopeDetails,
                                                            deploymentFreeze.RecurringSchedule?.ToRecurringScheduleResource(upcomingScheduleDates),
                                                            deploymentFreeze.OwnerId,
                                                            deploymentFreeze.Description);
        }

        /// <summary>
        /// ProjectEnvironmentScope maps each project id to its environment ids. Projects and
        /// environments are each fetched in one batch, and the scope is then rebuilt from those
        /// lookups, so a project the store does not return disappears from the result together with
        /// all its environments.
        /// </summary>
        DeploymentFreezeScopeDetail<ProjectId>[] GetProjectSummariesAsync(DeploymentFreeze deploymentFreeze)
        {
            // The string values of the scope's project ids are what the project store's TryGetMany
            // takes.
            var projectIds = deploymentFreeze.ProjectEnvironmentScope.Keys.Select(k => k.Value).ToArray();
            // ForAllSpacePartitions makes the lookup span every space, so a freeze can reference
            // projects in different spaces and each result carries its own SpaceId.
            var projects = projectsDocumentStore.ForAllSpacePartitions().TryGetMany(projectIds);
            var connectedProjectSummaries = projects.Select(p => new DeploymentFreezeScopeDocumentSummary(p.Id.ToProjectId(), p.Name, p.SpaceId, p.GetProjectLogoPath(), p.IsDisabled))
                                                    .ToDictionary(s => s.Id, s => s);

            // Environment ids are flattened across all projects and deduplicated so each is
            // fetched once, e.g. P1→[E1,E2] and P2→[E2] fetch [E1,E2].
            var environmentIds = deploymentFreeze.ProjectEnvironmentScope.Values.SelectMany(e => e).Distinct().Select(e => e.Value).ToArray();
            var environments = environmentsDocumentStore.ForAllSpacePartitions().TryGetMany(environmentIds);

            // Maps environment id to name. The key type matches the IIdTinyType dictionary that
            // PopulateEnvironmentSummaries expects.
            var projectConnectedEnvironmentSummaries = environments.Select(e => new DocumentSummary(e.Id.ToDeploymentEnvironmentId(), e.Name))
                                                                              .ToDictionary(s => s.Id, s => s.Name);

            // Keeps the scope's own project order, filtered to projects that were found, e.g. a
            // scope of P1,P2 where only P2 exists yields a single detail for P2.
            return deploymentFreeze.ProjectEnvironmentScope
                                   .Where(pes => connectedProjectSummaries.ContainsKey(pes.Key))
                                   .Select(pes =>
                                   {
                                       // The result is a lazy sequence, evaluated when ToArray is
                                       // called while building the detail below.
                                       var environmentSummaries = PopulateEnvironmentSummaries(projectConnectedEnvironmentSummaries, pes.Value);

                                       return new DeploymentFreezeScopeDetail<ProjectId>(pes.Key,
                                                                                         connectedProjectSummaries[pes.Key].Name,
                                                                                         connectedProjectSummaries[pes.Key].SpaceId,
                                                                                         connectedProjectSummaries[pes.Key].LogoLink,
                                                                                         environmentSummaries.ToArray());
                                   }).ToArray();
        }

        /// <summary>
        /// TenantProjectEnvironmentScope is a flat list of tenant, project and environment triples.
        /// It is grouped twice, first by tenant and then by project, and the triples' environments
        /// become each project's environment list. Tenants, projects and environments that the
        /// stores do not return are each dropped at their own level.
        /// </summary>
        DeploymentFreezeTenantScopeDetail[] GetTenantSummariesAsync(DeploymentFreeze deploymentFreeze)
        {
            // Distinct tenant ids, since one tenant usually appears in many triples.
            var tenantIds = deploymentFreeze.TenantProjectEnvironmentScope.Select(k => k.TenantId.Value).Distinct().ToArray();
            var connectedTenants = tenantsDocumentStore.ForAllSpacePartitions()
                                                         .TryGetMany(tenantIds)
                                                         .Select(p => new DeploymentFreezeScopeDocumentSummary(p.Id.ToTenantId(), p.Name, p.SpaceId, p.GenerateLogoUrl(), p.IsDisabled))
                                                         .ToDictionary(s => s.Id, s => s);

            // Distinct environment ids across every triple, fetched in one batch and mapped to
            // their names.
            var environmentIds = deploymentFreeze.TenantProjectEnvironmentScope.Select(e => e.EnvironmentId.Value).Distinct().ToArray();
            var connectedEnvironments = environmentsDocumentStore.ForAllSpacePartitions()
                                                                     .TryGetMany(environmentIds)
                                                                     .Select(e => new DocumentSummary(e.Id.ToDeploymentEnvironmentId(), e.Name))
                                                                     .ToDictionary(s => s.Id, s => s.Name);

            // Distinct project ids across all tenants, so a project shared by several tenants is
            // fetched once.
            var projectIds = deploymentFreeze.TenantProjectEnvironmentScope.Select(e => e.ProjectId.Value).Distinct().ToArray();
            var connectedProjects = projectsDocumentStore.ForAllSpacePartitions()
                                                           .TryGetMany(projectIds)
                                                           .Select(p => new DeploymentFreezeScopeDocumentSummary(p.Id.ToProjectId(), p.Name, p.SpaceId, p.GetProjectLogoPath(), p.IsDisabled))
                                                           .ToArray()
                                                           .ToDictionary(s => s.Id, s => s);

            // First level grouping by Tenant
            return deploymentFreeze.TenantProjectEnvironmentScope.GroupBy(tpe => tpe.TenantId)
                                   .Where(tpe => connectedTenants.ContainsKey(tpe.Key))
                                   .Select(tpe =>
                                   {
                                       // Second level grouping by Project
                                       var projectScopeDetails = tpe.GroupBy(p => p.ProjectId)
                                                                     .Where(projectEnvGroup => connectedProjects.ContainsKey(projectEnvGroup.Key))
                                                                     .Select(projectEnvGroup =>
                                                                     {
                                                                         // Projects that TryGetMany did not return are
                                                                         // filtered by ContainsKey first, like tenants and
                                                                         // environments.
                                                                         var connectedProject = connectedProjects[projectEnvGroup.Key];
                                                                         // Gives one environment entry per triple in the
                                                                         // project group, in scope order, and skips
                                                                         // environments that were not found.
                                                                         var environmentSummaries = projectEnvGroup.Where(pe => connectedEnvironments.ContainsKey(pe.EnvironmentId))
                                                                                                               .Select(pe => new DeploymentFreezeDetailEnvironment(pe.EnvironmentId,
                                                                                                                                                                   connectedEnvironments[pe.EnvironmentId]));

                                                                         // Project details under a tenant carry name, space
                                                                         // and logo, the same shape as in the project scope.
                                                                         return new DeploymentFreezeScopeDetail<ProjectId>(projectEnvGroup.Key,
                                                                                                                           connectedProject.Name,
                                                                                                                           connectedProject.SpaceId,
                                                                                                                           connectedProject.LogoLink,
                                                                                                                           environmentSummaries.ToArray());
                                                                     })
                                                                     .ToArray();

                                       // Worked example: triples (T1,P1,E1), (T1,P1,E2),
                                       // (T1,P2,E1) and (T2,P1,E1), where T2 was not found,
                                       // produce one tenant T1 holding P1 with [E1,E2] and P2 with
                                       // [E1]. Unlike project details, the tenant detail also
                                       // carries IsDisabled.
                                       return new DeploymentFreezeTenantScopeDetail(tpe.Key,
                                                                                    connectedTenants[tpe.Key].Name,
                                                                                    connectedTenants[tpe.Key].SpaceId,
                                                                                    connectedTenants[tpe.Key].LogoLink,
                                                                                    connectedTenants[tpe.Key].IsDisabled,
                                                                                    projectScopeDetails);
                                   })
                                   .ToArray();
        }

        /// <summary>
        /// Finds the freeze by id. When the request names a project, only freezes owned by that
        /// project qualify, so an id owned by something else is reported as not found.
        /// </summary>
        async Task<DeploymentFreeze> GetDeploymentFreeze(GetDeploymentFreezeDetailBffRequest request, CancellationToken cancellationToken)
        {
            var query = deploymentFreezeDocumentStore.Query();
            // A null, empty or whitespace ProjectId means no owner filter, so any freeze with the
            // id matches.
            if (!string.IsNullOrWhiteSpace(request.ProjectId))
                query = query.Where(freeze => freeze.OwnerId == request.ProjectId);

            // The id test is passed to FirstOrDefaultAsync, so it is combined with any owner
            // filter before the single result is taken.
            var response = await query.FirstOrDefaultAsync(freeze => freeze.Id == request.DeploymentFreezeId, cancellationToken);

            // Not-found is raised as an exception rather than a null return, so callers of this
            // method can always dereference the result.
            if (response is null)
                throw new EntityNotFoundException($"Deployment freeze with Id '{request.DeploymentFreezeId}' was not found.");

            return response;
        }

        /// <summary>
        /// Lazily turns a project's environment ids into id and name pairs, keeping the scope's
        /// order and skipping ids absent from the fetched-environment map, e.g. ids [E1,E3] with
        /// only E1 found give one entry for E1.
        /// </summary>
        IEnumerable<DeploymentFreezeDetailEnvironment> PopulateEnvironmentSummaries(Dictionary<IIdTinyType, string> environmentSummaries, ReferenceCollection<DeploymentEnvironmentId> environmentIds)
        {
            return environmentIds.Where(id => environmentSummaries.ContainsKey(id))
                                 .Select(e =>
                                 {
                                     // The preceding ContainsKey filter means this indexer only
                                     // runs for ids known to be in the map.
                                     var environmentName = environmentSummaries[e];
                                     return new DeploymentFreezeDetailEnvironment(e, environmentName);
                                 });
        }
    }
}
