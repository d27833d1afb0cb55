/*
 * Builds one page of the tenants overview for a space. It pages and filters the tenants, then
 * loads only the projects and environments those tenants connect to, along with tag data and, when
 * asked for, which tenants have missing variables. Projects and environments are put in
 * dictionaries keyed by id, so the per-tenant mapping in Handle needs no more queries. Each tenant
 * becomes a row with its connected projects (each with environment names and a logo link), tags,
 * logo link, missing-variable flag and disabled state. The response also carries the total and
 * filtered tenant counts.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Features.Tenants.Variables;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Git;
using Octopus.Versioning;

namespace Octopus.Core.Features.Tenants.Bff;

public class GetTenantsOverviewBffRequestHandler : IHandleRequest<GetTenantsOverviewBffRequest, GetTenantsOverviewBffResponse>
{
    readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantsDocumentStore;
    readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectsDocumentStore;
    readonly IReadOnlyDocumentStore<Core.Model.Environments.StaticDeploymentEnvironment, string> environmentsDocumentStore;
    readonly IMissingTenantVariableLoader missingTenantVariableLoader;
    readonly TenantTagsLoader tenantTagsLoader;

    public GetTenantsOverviewBffRequestHandler(IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantsDocumentStore,
        IReadOnlyDocumentStore<Model.Projects.Project, string> projectsDocumentStore,
        IReadOnlyDocumentStore<Core.Model.Environments.StaticDeploymentEnvironment, string> environmentsDocumentStore,
        IMissingTenantVariableLoader missingTenantVariableLoader,
        TenantTagsLoader tenantTagsLoader
    )
    {
        this.tenantsDocumentStore = tenantsDocumentStore;
        this.projectsDocumentStore = projectsDocumentStore;
        this.environmentsDocumentStore = environmentsDocumentStore;
        this.missingTenantVariableLoader = missingTenantVariableLoader;
        this.tenantTagsLoader = tenantTagsLoader;
    }

    /// <summary>
    /// Loading the tenant page must come first, because every later load is worked out from the
    /// tenants on that page.
    /// </summary>
    public async Task<GetTenantsOverviewBffResponse> Handle(GetTenantsOverviewBffRequest request, CancellationToken cancellationToken)
    {
        var (tenants, filteredResultCount, totalResultCount) = await GetTenants(request, cancellationToken);
        // Keyed by the stored id string, so the lookups below match on `id.Value` of the strongly
        // typed ids.
        var projects = GetProjectsForTenants(tenants).ToDictionary(p => p.Id);
        var environments = GetEnvironmentsForTenants(tenants).ToDictionary(e => e.Id);
        // Tag data for the whole page is loaded once and passed to `BuildOrderedTenantTags` for
        // each tenant.
        var tenantTags = tenantTagsLoader.GetForTenants(tenants);
        var missingVariablesByTenant = await GetMissingVariables(request, tenants, cancellationToken);

        // FilteredTenantCount is null unless the filter narrowed the results. With 50 tenants in
        // total, a filtered count of 50 gives null and a filtered count of 12 gives 12.
        return new GetTenantsOverviewBffResponse()
        {
            FilteredTenantCount = filteredResultCount >= totalResultCount ? null : filteredResultCount,
            TotalTenantCount = totalResultCount,
            Tenants = tenants.Select(tenant =>
            {
                // Worked out once per tenant and reused for both the row id and the
                // missing-variables lookup.
                var tenantId = tenant.Id.ToTenantId();
                return new TenantsOverviewTenant()
                {
                    Id = tenantId,
                    Name = tenant.Name,
                    Projects = new SummaryView<TenantsOverviewProject>(tenant.GetConnectedProjectIds()
                        .Where(id => projects.ContainsKey(id.Value))
                        .Select(id =>
                        {
                            // The indexer cannot miss here, because the Where above already
                            // dropped connected project ids that are absent from the loaded
                            // projects.
                            var project = projects[id.Value];
                            var projectId = project.Id.ToProjectId();
                            // Git-persisted projects get their path from `ToProjectPathOrTemplate`
                            // with no git ref. All other projects use the plain project path.
                            // Either path feeds the logo route.
                            var projectPath = (project.PersistenceSettings is GitPersistenceSettings)
                                ? (projectId, (GitRef?)null).ToProjectPathOrTemplate()
                                : projectId.ToProjectPath();
                            // The route is scoped to the project's own space. Its Logo template is
                            // resolved with a cache key made from the project.
                            var projectRoutes = Route.Api.ForSpace(project.SpaceId).ForProject(projectPath);
                            return new TenantsOverviewProject()
                            {
                                Id = projectId,
                                Name = project.Name,
                                Environments = new SummaryView<string>(
                                    tenant.GetConnectedEnvironmentIds(id)
                                          .Where(e => environments.ContainsKey(e.Value))
                                          .Select(e => environments[e.Value].Name), limit: 3),
                                LogoLink = UrlTemplate.Resolve(projectRoutes.Logo, new { cacheKey = CacheBuster.MakeKey(project) }, false)
                            };
                        }), limit: 3),
                    Tags = new SummaryView<TenantTagSummary>(tenant.BuildOrderedTenantTags(tenantTags), limit: 3),
                    LogoLink = tenant.GenerateLogoUrl(),
                    HasMissingVariables = missingVariablesByTenant.Contains(tenantId),
                    IsDisabled = tenant.IsDisabled
                };
            })
            .ToArray()
        };
    }

    /// <summary>
    /// Gathers the distinct environment ids from every project connection of the page's tenants and
    /// fetches them in a single TryGetMany call.
    /// </summary>
    IReadOnlyList<Core.Model.Environments.StaticDeploymentEnvironment> GetEnvironmentsForTenants(List<Model.Tenants.Tenant> tenants)
    {
        // A large number of environments could exist and not be connected to a tenant
        // Only include environments that have at least one project connected to a tenant using that environment to keep the query smaller.
        var environmentIds = tenants
            .SelectMany(t => t.ProjectEnvironments)
            .SelectMany(pe => pe.DeploymentEnvironmentIds)
            .Select(e => e.Value)
            .Distinct()
            .ToReferenceCollection();
        return environmentsDocumentStore.TryGetMany(environmentIds);
    }

    /// <summary>
    /// Gathers the distinct project ids connected to any tenant on the page and fetches them in one
    /// call. Ids missing from the result are skipped later in Handle.
    /// </summary>
    IReadOnlyList<Model.Projects.Project> GetProjectsForTenants(List<Model.Tenants.Tenant> tenants)
    {
        var projectIds = tenants
            .SelectMany(t => t.GetConnectedProjectIds())
            .Select(id => id.Value)
            .Distinct()
            .ToReferenceCollection();
        return projectsDocumentStore.TryGetMany(projectIds);
    }

    async Task<(List<Model.Tenants.Tenant> tenants, int filteredResultCount, int totalResultCount)> GetTenants(GetTenantsOverviewBffRequest request, CancellationToken cancellationToken)
    {
        // Counting the space-scoped query before filtering makes totalResultCount cover every
        // tenant in the space. Handle compares it with the filtered count.
        var baseQuery = tenantsDocumentStore.ForSpace(request.SpaceId).Query();
        var totalResultCount = await baseQuery.CountAsync(cancellationToken);
        var filteredQuery = baseQuery.FilterBy(request);

        // If either PageNumber or PageSize is null, the product is null and skip becomes 0. For
        // example, page 3 with size 20 gives (3 - 1) * 20 = 40.
        var skip = (request.PageNumber - 1) * request.PageSize ?? 0;
        // With no page size, take is int.MaxValue, so every filtered tenant after skip is
        // returned.
        var take = request.PageSize ?? int.MaxValue;
        // Returns the page of tenants together with a filtered count, which Handle reports as
        // FilteredTenantCount.
        var (tenants, filteredResultCount) = await filteredQuery.ToListWithCountAsync(skip: skip, take: take, cancellationToken);

        return (tenants, filteredResultCount, totalResultCount);
    }

    async Task<ILookup<TenantId, EvaluatedTenantVariable>> GetMissingVariables(GetTenantsOverviewBffRequest request, IEnumerable<Model.Tenants.Tenant> tenants, CancellationToken cancellationToken)
    {
        // Only a false flag skips the loader. The empty lookup then makes `Contains` in Handle
        // false for every tenant.
        if (request.IncludeMissingVariablesStatus == false)
            return Enumerable.Empty<(TenantId tenantId, EvaluatedTenantVariable variable)>().ToLookup(t => t.tenantId, t => t.variable);

        // Only the tenants on the current page are checked for missing variables.
        return await missingTenantVariableLoader.Load(tenants.Select(t => t.Id.ToTenantId()), cancellationToken);
    }
}
