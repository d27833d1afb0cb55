/*
 * Loads the tenant variables that match an optional tenant, project and environment filter, and
 * returns those the resulting iterator reports as available. The lookup starts with tenants. It
 * keeps only the project–environment pairs that survive environment filtering, then loads the
 * projects involved and collects the library variable set ids those projects include. Next it
 * fetches the matching tenant variables, grouped by tenant, and loads the library variable sets in
 * blocks. All of this goes to TenantVariableIterator with the feature toggle, and the toggle also
 * decides how tenant variables are filtered. Every store read runs under the query executor's
 * query context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.ShouldNeverHappen;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;
using Octopus.TinyTypes;
using CalvaDor.MessageContracts.Extensions;
using Project = Octopus.Core.Model.Projects.Project;
using Tenant = Octopus.Core.Model.Tenants.Tenant;

namespace Octopus.Core.Features.Tenants.Variables;

public class TenantVariableLoader : ITenantVariableLoader
{
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
    readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    readonly IReadOnlyDocumentStore<Core.Model.Environments.DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
    readonly CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle;

    /// <summary>
    /// Library variable set ids are queried in blocks of this size to keep each Contains list
    /// bounded. For example, 120 ids become three queries of 50, 50 and 20.
    /// </summary>
    readonly int BatchBlockSize = 50;
    
    public TenantVariableLoader(
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
        IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        IReadOnlyDocumentStore<Core.Model.Environments.DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
        IOctopusQueryExecutor queryExecutor,
        CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
        this.tenantVariableDocumentStore = tenantVariableDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        this.queryExecutor = queryExecutor;
        this.commonVariableScopedDeploymentsFeatureToggle = commonVariableScopedDeploymentsFeatureToggle;
    }

    /// <summary>
    /// Every argument is optional. The result is the iterator's WhereAvailable entries, copied into
    /// a list.
    /// </summary>
    public async Task<List<EvaluatedTenantVariable>> Get(TenantId tenantId = null, ProjectId projectId = null, DeploymentEnvironmentId environmentId = null, CancellationToken cancellationToken = default)
    {
        return (await GetIterator(tenantId, projectId, environmentId, cancellationToken)).WhereAvailable().ToList();
    }

    private async Task<TenantVariableIterator> GetIterator(TenantId tenantId = null, ProjectId projectId = null, DeploymentEnvironmentId environmentId = null, CancellationToken cancellationToken = default)
    {
        // Tenants are resolved first because, when only a tenant is given, the projects to load
        // are taken from that tenant's surviving project–environment pairs.
        var accessibleTenantProjectEnvironments = await GetAccessibleTenantProjectEnvironments(tenantId, projectId, environmentId, cancellationToken);
        var tenants = accessibleTenantProjectEnvironments.Select(t => t.Tenant).ToList();
        var projects = await GetProjects(accessibleTenantProjectEnvironments, projectId, tenantId, cancellationToken);
        // Distinct means a library set shared by several projects is requested only once.
        var libraryVariableSetIds = projects.SelectMany(p => p.IncludedLibraryVariableSetIds).Distinct().ToList();
        // Any one of the three arguments counts as a filter. With a filter, tenant variables are
        // read by tenant and owner id instead of as a whole table.
        var filterSpecified = IsProvided(tenantId) || IsProvided(projectId) || environmentId is not null;

        var tenantVariablesByTenant = await GetTenantVariables(projects, libraryVariableSetIds, tenants, environmentId, filterSpecified, cancellationToken);

        var libraries = new List<LibraryVariableSet>();

        foreach (var idBlock in libraryVariableSetIds.BatchWithBlockSize(BatchBlockSize))
        {
            var libraryVariableSetBlock = await libraryVariableSetDocumentStore
                .WithQueryContext(queryExecutor.QueryContext)
                .Query()
                .Where(x => idBlock.Contains(x.Id))
                .ToListAsync(cancellationToken);
        
            // Library sets are loaded after the tenant variables because the iterator needs both,
            // and the block queries don't depend on the variables.
            libraries.AddRangeUnique(libraryVariableSetBlock);
        }
        
        return new TenantVariableIterator(projects, accessibleTenantProjectEnvironments, libraries, tenantVariablesByTenant, commonVariableScopedDeploymentsFeatureToggle);
    }
    
    /// <summary>
    /// The in-memory filter keeps a variable only if its owner is one of the loaded projects or
    /// library sets. When the toggle is on and an environment is given, the variable also passes if
    /// it has no scopes or if any of its scopes names that environment. When the toggle is off, a
    /// project-owned variable is compared only on its first scope's environment, and a
    /// library-owned variable passes only if it is unscoped. For example, with environment E, a
    /// project variable scoped to [E2, E] is kept when the toggle is on and dropped when it is off.
    /// </summary>
    async Task<Dictionary<TenantId, List<TenantVariable>>> GetTenantVariables(IReadOnlyList<Project> projects, IReadOnlyList<string> libraryVariableSets, IReadOnlyList<Tenant> tenants, DeploymentEnvironmentId environmentId, bool filterSpecified, CancellationToken cancellationToken)
    {
        var tenantVariables = await GetRelevantVariables();
        var projectIds = projects.Select(p=>p.Id).ToList();
        
        if (commonVariableScopedDeploymentsFeatureToggle.IsEnabled)
        {
            tenantVariables = tenantVariables.Where(x =>
                (projectIds.Contains(x.OwnerId) ||
                 libraryVariableSets.Contains(x.OwnerId)) &&
                (environmentId is null || x.VariableScopes.IsNullOrEmpty() || x.VariableScopes.Select(s => s.EnvironmentId).Contains(environmentId))).ToList();
        }
        else
        {
            tenantVariables = tenantVariables.Where(x =>
                (projectIds.Contains(x.OwnerId) &&
                 (environmentId is null || x.VariableScopes.Select(vs => vs.EnvironmentId).FirstOrDefault() == environmentId))
                || (libraryVariableSets.Contains(x.OwnerId) && x.VariableScopes.IsNullOrEmpty())
            ).ToList();
        }

        // A tenant with no matching variables gets no key in the dictionary.
        var tenantVariablesByTenant = tenantVariables.GroupBy(g => g.TenantId).ToDictionary(g => g.Key, g => g.ToList());
        return tenantVariablesByTenant;

        // With no filter, the whole tenant variable table is read, and the in-memory filter above
        // still applies to the result.
        async Task<List<TenantVariable>> GetRelevantVariables()
        {
            if (!filterSpecified)
            {
                return await tenantVariableDocumentStore.WithQueryContext(queryExecutor.QueryContext).Query().ToListAsync(cancellationToken);
            }
            
            // Owner ids are the non-null project ids plus the library set ids, and tenant ids come
            // from the accessible tenants. A variable must match on both.
            var tenantIds = tenants.Select(t => t.Id.ToTenantId());
            var ownerIds = projects.Select(p => p.Id).Where(id => id != null).Concat(libraryVariableSets);
        
            return await tenantVariableDocumentStore.WithQueryContext(queryExecutor.QueryContext).Query()
                .Where(tv => ownerIds.Contains(tv.OwnerId) && tenantIds.Contains(tv.TenantId))
                .ToListAsync(cancellationToken);
        }
    }

    /// <summary>
    /// This is a plain null test. NotNullWhen lets callers use .Value after a true result without a
    /// nullable warning.
    /// </summary>
    static bool IsProvided<T>([NotNullWhen(true)]T value) where T : CaseInsensitiveStringTinyType => value is object;

    /// <summary>
    /// Precedence is project, then tenant, then all. A given project id loads just that project,
    /// whatever the tenant pairs say. With only a tenant, the projects come from its filtered
    /// pairs, so a project whose environments were all filtered out is never loaded. Otherwise
    /// every project is read through the full table cache.
    /// </summary>
    async Task<IReadOnlyList<Project>> GetProjects(IEnumerable<AccessibleTenantProjectEnvironment> accessibleTenantProjectEnvironments, ProjectId projectId, TenantId tenantId, CancellationToken cancellationToken)
    {
        if (IsProvided(projectId))
        {
            var project = await projectDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .GetAsync(projectId.Value, cancellationToken);
            return [project];
        }
        
        if (IsProvided(tenantId))
        {
            var accessibleProjectIds = accessibleTenantProjectEnvironments.SelectMany(t => t.ProjectEnvironments.Keys).ToArray();
            return await projectDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .TryGetManyAsync(accessibleProjectIds.Select(x => x.Value).ToArray(), cancellationToken);
        }
        return await projectDocumentStore.WithQueryContext(queryExecutor.QueryContext).WithFullTableCache().Query().ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Precedence is tenant, then project, then all tenants. The branches below still cover a
    /// missing tenant id.
    /// </summary>
    async Task<List<AccessibleTenantProjectEnvironment>> GetAccessibleTenantProjectEnvironments(TenantId tenantId, ProjectId projectId, DeploymentEnvironmentId environmentId, CancellationToken cancellationToken)
    {
        if (!IsProvided(tenantId))
        {
            ThisShouldNeverHappen.Since("2024-04-17").But("Based on code inspection, there are no code paths where tenantId is null lead here, but here we are");
        }
        
        IReadOnlyList<Tenant> tenantsReadOnly;
        if (IsProvided(tenantId))
        {
            // Fetching by id gives a single-element list, so the filtering step treats one tenant
            // the same way as many.
            List<Tenant> tenantList = [await tenantDocumentStore.WithQueryContext(queryExecutor.QueryContext).GetAsync(tenantId.Value, cancellationToken)];
            tenantsReadOnly = tenantList;
        }
        else if (IsProvided(projectId))
        {
            tenantsReadOnly = await tenantDocumentStore.WithQueryContext(queryExecutor.QueryContext).GetAllForProjectFromFullTableCacheAsync(projectId, cancellationToken);
        }
        else
        {
            tenantsReadOnly = await tenantDocumentStore.WithQueryContext(queryExecutor.QueryContext).WithFullTableCache().Query().ToListAsync(cancellationToken);
        }

        return await FilterAccessibleTenantProjectEnvironments(tenantsReadOnly, environmentId, cancellationToken);
    }

    /// <summary>
    /// Environment ids are read from the store once into a hash set. For each tenant, a copy of its
    /// project-environment map is narrowed to environments that exist in that set and, when an
    /// environment is given, equal it. A project left with no environments is removed, and a tenant
    /// left with no projects is dropped. For example, P→[E1, E2] filtered by E2 becomes P→[E2],
    /// while filtering by E3 removes P and, if P was the tenant's only project, the tenant itself.
    /// </summary>
    async Task<List<AccessibleTenantProjectEnvironment>> FilterAccessibleTenantProjectEnvironments(IEnumerable<Tenant> tenants, DeploymentEnvironmentId environmentId, CancellationToken cancellationToken)
    {
        var accessibleTPEs = new List<AccessibleTenantProjectEnvironment>();

        var envIds = await deploymentEnvironmentDocumentStore.WithQueryContext(queryExecutor.QueryContext).Query().Select(e => e.Id).ToListAsync(cancellationToken);
        var accessibleEnvironments = envIds.Select(e => e.ToDeploymentEnvironmentId()).ToHashSet();

        foreach (var tenant in tenants)
        {
            var tpe = new AccessibleTenantProjectEnvironment
            {
                Tenant = tenant, ProjectEnvironments = tenant.GetProjectEnvironments().ToDictionary()
            };
            
            // The loop runs over a snapshot of the entries so the map can have entries replaced or
            // removed while it is being walked.
            foreach (var kvp in tpe.ProjectEnvironments.ToList())
            {
                var filteredEnvs = kvp.Value.Where(e => accessibleEnvironments.Contains(e) && (environmentId is null || environmentId == e)).ToReadOnlyReferenceCollection();
                if (filteredEnvs.Any())
                {
                    tpe.ProjectEnvironments[kvp.Key] = filteredEnvs;
                }
                else
                {
                    tpe.ProjectEnvironments.Remove(kvp.Key);
                }
            }

            // Dropping tenants with no pairs means the tenant list in GetIterator contains only
            // tenants that have at least one usable project environment.
            if (tpe.ProjectEnvironments.Any())
            {
                accessibleTPEs.Add(tpe);
            }
        }

        return accessibleTPEs;
    }
}
