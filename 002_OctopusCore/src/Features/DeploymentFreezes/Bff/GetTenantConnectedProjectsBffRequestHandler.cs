/*
 * Reports which projects, and which of their environments, a set of tenants is connected to,
 * searching every space. Handle loads the tenants, gathers the project ids they link, optionally
 * narrows them to the requested projects, and passes both to GetEnvironmentsForTenants. That
 * method loads project summaries and environment names, then flattens everything into one entry
 * per tenant, project and named environment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;
using Octopus.Core.Features.DeploymentFreezes.Mapping;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.DeploymentFreezes.Bff;

public class GetTenantConnectedProjectsBffRequestHandler(
    IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore,
    IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentsDocumentStore,
    IReadOnlyDocumentStore<Project, string> projectsDocumentStore) : IHandleRequest<GetTenantConnectedProjectsBffRequest, GetTenantConnectedProjectsBffResponse>
{
    public async Task<GetTenantConnectedProjectsBffResponse> Handle(GetTenantConnectedProjectsBffRequest request, CancellationToken cancellationToken)
    {
        var tenantIds = request.TenantIds.Select(t => t.Value);
        // Tenants are read without change tracking from every space partition; requested ids that
        // match no tenant add nothing.
        var tenants = await tenantsDocumentStore.ForAllSpacePartitions().Query().AsNoTracking().Where(tenant => tenantIds.Contains(tenant.Id)).ToListAsync(cancellationToken);

        // The same project id appears once for each tenant that links it.
        var projectIds = tenants.SelectMany(t => t.ProjectEnvironments.Select(pe => pe.ProjectId)).ToList();
        // An empty ProjectIds list means no filter; otherwise Intersect keeps only requested ids
        // and also drops duplicates.
        if (request.ProjectIds.Any())
        {
            projectIds = projectIds.Intersect(request.ProjectIds).ToList();
        }

        return new GetTenantConnectedProjectsBffResponse(GetEnvironmentsForTenants(tenants, projectIds));
    }

    /// <summary>
    /// Expects tenants with distinct ids, since they become dictionary keys, and projectIds already
    /// filtered by Handle.
    /// </summary>
    TenantConnectedProjectSummary[] GetEnvironmentsForTenants(List<Tenant> tenants, List<ProjectId> projectIds)
    {
        // Each value is a lazy Where, so the projectIds check runs again every time these values
        // are enumerated below.
        var tenantEnvironments = tenants.ToDictionary(
            tenant => tenant.Id,
            tenant => tenant.ProjectEnvironments.Where(pe => projectIds.Contains(pe.ProjectId))
            );

        // Get projects for filtered environments
        var connectedProjects = projectsDocumentStore.ForAllSpacePartitions().GetMany(projectIds.Select(id => id.Value).ToArray())
            .Select(p => new GetAllProjectSummariesAcrossAllSpacesBffResponse.ProjectSummary(
                p.Id, 
                p.Name, 
                p.Slug, 
                p.IsDisabled, 
                p.ProjectGroupId, 
                p.SpaceId, 
                p.TenantedDeploymentMode)
            {
                Logo = p.GetProjectLogoPath()
            })
            .ToDictionary(s => s.Id, s => s);

        // Get environment names
        var environmentIds = tenantEnvironments
            .SelectMany(t => t.Value)
            .SelectMany(projectEnv => projectEnv.DeploymentEnvironmentIds)
            .Distinct()
            .Select(envId => envId.Value)
            .ToReferenceCollection();

        // Environment ids that are not in this map are skipped by the ContainsKey check in the
        // final step.
        var environmentNameMap = environmentsDocumentStore
            .ForAllSpacePartitions()
            .TryGetMany(environmentIds)
            .ToDictionary(env => env.Id, env => env.Name);

        // Example: tenant T1 links project P1 to environments E1 and E2, and only E1 has a name in
        // the map, so one summary (T1, P1, E1) results.
        return tenantEnvironments.SelectMany(kvp =>
            kvp.Value.SelectMany(projectEnv =>
                projectEnv.DeploymentEnvironmentIds
                    .Where(envId => environmentNameMap.ContainsKey(envId.Value))
                    .Select(envId => new TenantConnectedProjectSummary(
                        kvp.Key.ToTenantId(),
                        connectedProjects[projectEnv.ProjectId.Value],
                        new DeploymentFreezeDetailEnvironment(envId, environmentNameMap[envId.Value])))
        ))
        .ToArray();
    }
}
