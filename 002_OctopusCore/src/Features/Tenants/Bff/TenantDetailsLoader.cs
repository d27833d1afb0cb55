/*
 * Builds one detail record for each tenant in a batch. Load first fetches, in bulk, every project
 * and environment the tenants refer to and resolves their tags through TenantTagsLoader. It then
 * loads missing-variable results only if the caller asks for them and hands all of this to
 * BuildTenantDetails. Projects or environments the stores do not return are dropped from the
 * output rather than raising an error. The result is a lazy sequence.
 */
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Tenants.Bff;

public class TenantDetailsLoader
{
    readonly IReadOnlyDocumentStore<Project, string> projectsDocumentStore;
    readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentsDocumentStore;
    readonly IMissingTenantVariableLoader missingTenantVariableLoader;
    readonly TenantTagsLoader tenantTagsLoader;
    

    public TenantDetailsLoader(
        IReadOnlyDocumentStore<Project, string> projectsDocumentStore,
        IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> environmentsDocumentStore,
        IMissingTenantVariableLoader missingTenantVariableLoader,
        TenantTagsLoader tenantTagsLoader)
    {
        this.projectsDocumentStore = projectsDocumentStore;
        this.environmentsDocumentStore = environmentsDocumentStore;
        this.missingTenantVariableLoader = missingTenantVariableLoader;
        this.tenantTagsLoader = tenantTagsLoader;
    }

    public async Task<IEnumerable<TenantsDetailTenant>> Load(Tenant[] tenants, bool includeMissingVariables, CancellationToken cancellationToken)
    {
        // Keys are typed project ids so BuildTenantDetails can match them against
        // tenant.GetConnectedProjectIds().
        var projects = GetProjectsForTenants(tenants).ToDictionary(p => p.Id.ToProjectId());
        var environments = GetEnvironmentsForTenants(tenants).ToDictionary(e => e.Id.ToDeploymentEnvironmentId());
        var tenantTags = this.tenantTagsLoader.GetForTenants(tenants);
        // Missing variables are awaited last, after the synchronous store reads.
        var missingVariablesByTenant = await GetMissingVariables(tenants, includeMissingVariables, cancellationToken);

        // BuildTenantDetails is an iterator, so nothing is built until the caller enumerates the
        // result. Each enumeration rebuilds the records and calls CacheBuster.MakeKey again.
        return BuildTenantDetails(tenants, projects, environments, tenantTags, missingVariablesByTenant);
    }

    IEnumerable<TenantsDetailTenant> BuildTenantDetails(
        Tenant[] tenants,
        IReadOnlyDictionary<ProjectId, Project> projects,
        IReadOnlyDictionary<DeploymentEnvironmentId, StaticDeploymentEnvironment> environments,
        IReadOnlyDictionary<string, TagWithSet> tenantTags,
        ILookup<TenantId, EvaluatedTenantVariable> missingVariablesByTenant)
    {
        foreach (var tenant in tenants)
        {
            var tenantId = tenant.Id.ToTenantId();
                
            yield return new TenantsDetailTenant
            {
                Id = tenantId,
                Slug = tenant.Slug,
                Name = tenant.Name,
                
                Projects = tenant.GetConnectedProjectIds()
                    .Where(projects.ContainsKey)
                    .Select(projectId =>
                    {
                        // The Where above keeps only ids present in the dictionary, so this
                        // indexer can't throw KeyNotFoundException.
                        var project = projects[projectId];
                        // Git-persisted projects get their path from the (projectId, null GitRef)
                        // overload, which supplies no branch or ref. Other projects use the plain
                        // project path.
                        var projectPath = project.PersistenceSettings is GitPersistenceSettings
                            ? (projectId, (GitRef)null).ToProjectPathOrTemplate()
                            : projectId.ToProjectPath();
                        // Routes are scoped to the project's own space, which may differ between
                        // projects of the same tenant.
                        var projectRoutes = Route.Api.ForSpace(project.SpaceId).ForProject(projectPath);
                        
                        // HasMissingVariables is true only for entries owned by this project that
                        // are flagged as missing. When missing variables weren't requested, the
                        // lookup is empty and this is false.
                        return new TenantsDetailProject
                        {
                            Id = projectId,
                            Name = projects[projectId].Name,
                            Environments = tenant.GetConnectedEnvironmentIds(projectId)
                                .Where(environments.ContainsKey)
                                .Select(envId => environments[envId].Name)
                                .ToArray(),
                            LogoLink = UrlTemplate.Resolve(projectRoutes.Logo, new { cb = CacheBuster.MakeKey() }),
                            HasMissingVariables = missingVariablesByTenant[tenantId].Any(p => p.IsProject && p.OwnerId == projectId.Value && p.IsMissing)
                        };
                    })
                    .ToArray(),
                
                Tags = tenant.BuildOrderedTenantTags(tenantTags).ToArray(),
                
                LogoLink = tenant.GenerateLogoUrl(),
                IsDisabled = tenant.IsDisabled
            };
        }
    }

    IEnumerable<StaticDeploymentEnvironment> GetEnvironmentsForTenants(IEnumerable<Tenant> tenants)
    {
        // The HashSet removes environment ids shared across projects and tenants before the single
        // TryGetMany call.
        var environmentIds = tenants.SelectMany(t => t.ProjectEnvironments.SelectMany(pe => pe.DeploymentEnvironmentIds)).Select(e => e.Value).ToHashSet();
        return environmentsDocumentStore.TryGetMany(environmentIds);
    }

    IEnumerable<Project> GetProjectsForTenants(IEnumerable<Tenant> tenants)
    {
        // Distinct makes sure a project connected to several tenants is requested once.
        var projectIds = tenants.SelectMany(t => t.GetConnectedProjectIds()).Select(id => id.Value).Distinct().ToReferenceCollection();
        return projectsDocumentStore.TryGetMany(projectIds);
    }

    /// <summary>
    /// Returns an empty lookup rather than null when not requested, so BuildTenantDetails can index
    /// it without a check.
    /// </summary>
    async Task<ILookup<TenantId, EvaluatedTenantVariable>> GetMissingVariables(IEnumerable<Tenant> tenants, bool includeMissingVariables, CancellationToken cancellationToken)
    {
        if (includeMissingVariables)
        {
            return await this.missingTenantVariableLoader.Load(tenants.Select(t => t.Id.ToTenantId()), cancellationToken);
        }

        // Indexing an empty ILookup with any key yields an empty sequence, not an exception.
        return Enumerable.Empty<(TenantId, EvaluatedTenantVariable)>().ToLookup(t => t.Item1, t => t.Item2);
    }
}
