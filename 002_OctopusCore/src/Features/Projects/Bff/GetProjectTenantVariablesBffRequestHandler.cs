/*
 * Answers a request for one project's tenant variables by returning one entry for each tenant
 * linked to the project, holding that tenant's project values, its values for each library
 * variable set the project includes, links and a concurrency token. BuildProjectScopedResources
 * loads the shared inputs once: the tenants, the project, its included library sets, the static
 * environment ids and every tenant variable grouped by tenant. BuildTenantVariableResponse then
 * assembles each tenant's entry from those inputs. Library set values take one of two shapes,
 * chosen by the common variable scoping toggle.
 */
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Shared.Util;
using Octopus.Variables;

namespace Octopus.Core.Features.Projects.Bff;

public partial class GetProjectTenantVariablesBffRequestHandler(
    IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
    IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore,
    IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetStore,
    IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore,
    IReadOnlyDocumentStore<Project, string> projectDocumentStore,
    CommonVariableScopingFeatureToggle commonVariableScopingFeatureToggle)
    : IHandleRequest<GetProjectTenantVariablesBffRequest, GetProjectTenantVariablesBffResponse>
{
    /// <summary>
    /// Entry point for the mediator; the response wraps the array of per-tenant entries, which is
    /// empty when no tenants are linked to the project.
    /// </summary>
    public async Task<GetProjectTenantVariablesBffResponse> Handle(
        GetProjectTenantVariablesBffRequest request, CancellationToken cancellationToken)
    {
        return new GetProjectTenantVariablesBffResponse(
            await BuildProjectScopedResources(request.ProjectId, cancellationToken));
    }

    /// <summary>
    /// Every store read happens here, before the loop, so building each tenant's entry below only
    /// touches in-memory data and the query count does not grow per tenant.
    /// </summary>
    private async Task<GetProjectTenantVariablesBffResponse.TenantVariableResponse[]> BuildProjectScopedResources(
    ProjectId projectId, CancellationToken cancellationToken)
    {
        // Determine the scope of the operation
        var allTenantsForProject =
            await tenantDocumentStore.GetAllForProjectFromFullTableCacheAsync(projectId, cancellationToken);

        var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);

        var projectWithId = (project, projectId);
        // A project with a null or empty set of included library set ids skips the store call
        // entirely, so every tenant then gets an empty LibraryVariables map.
        IReadOnlyList<LibraryVariableSet> librarySets =
            project.IncludedLibraryVariableSetIds is null || project.IncludedLibraryVariableSetIds.Count == 0
                ? Array.Empty<LibraryVariableSet>()
                : await libraryVariableSetStore.TryGetManyAsync(project.IncludedLibraryVariableSetIds,
                    cancellationToken);

        // Computed once and shared by all tenants; it is handed only to the project variable
        // builder, not to the library set builder.
        var accessibleDeploymentEnvironmentIds = await GetAccessibleEnvironmentIds(cancellationToken);

        // One lookup built up front replaces a separate variable query for each tenant.
        var tenantVariablesPerTenant = await GetTenantVariablesPerTenant(allTenantsForProject, cancellationToken);

        // Group tenant variables by type (Project, Library and Common) so that each tenant can be built correctly
        var response = new List<GetProjectTenantVariablesBffResponse.TenantVariableResponse>(allTenantsForProject.Count);

        foreach (var tenant in allTenantsForProject)
        {
            var tenantResponse = BuildTenantVariableResponse(tenant, projectWithId, accessibleDeploymentEnvironmentIds,
                tenantVariablesPerTenant, librarySets);
            response.Add(tenantResponse);
        }

        return response.ToArray();
    }

    /// <summary>
    /// Fills the per-tenant entry from the preloaded data; the library sets and the lookup are
    /// shared, and this method only reads them.
    /// </summary>
    private GetProjectTenantVariablesBffResponse.TenantVariableResponse BuildTenantVariableResponse(
        Tenant tenant,
        (Project project, ProjectId projectId) projectWithId,
        HashSet<DeploymentEnvironmentId> accessibleEnvironmentIds,
        ILookup<TenantId, TenantVariable> tenantVariableLookup,
        IEnumerable<LibraryVariableSet> librarySets
    )
    {
        var tenantId = tenant.Id.ToTenantId();
        var (project, projectId) = projectWithId;

        // Both links are resolved in the tenant's own space: Self points at the tenant variables
        // route and "Tenant" at the tenant itself.
        var tenantVariableResponse = new GetProjectTenantVariablesBffResponse.TenantVariableResponse(tenantId,
            tenant.Name, tenant.SpaceId)
        {
            Links = LinkCollection.Self(Route.Api.ForSpace(tenant.SpaceId).Tenants.Variables.Resolve(new { id = tenant.Id }))
                .Add("Tenant", Route.Api.ForSpace(tenant.SpaceId).Tenants.Get.Resolve(new { id = tenant.Id }))
        };

        // Indexing an ILookup with a missing key yields an empty sequence, so a tenant with no
        // stored variables gets an empty list here rather than an exception.
        var tenantVariables = tenantVariableLookup[tenantId].ToList();

        // Get Project/Library/Common variables per tenant
        GetProjectTenantVariablesBffResponse.TenantVariableResponse.Project projectVariableResource =
            GetProjectVariableResource(tenant, tenantVariables, project, accessibleEnvironmentIds);
        // The map is keyed by the requested project id, so each entry holds exactly one project.
        tenantVariableResponse.ProjectVariables.Add(projectId, projectVariableResource);

        foreach (var librarySet in librarySets)
        {
            var librarySetVariableResource = GetLibraryVariableSetVariableResource(tenantVariables, librarySet);
            // Assigning through the indexer means a repeated library set id overwrites the earlier
            // value instead of throwing.
            tenantVariableResponse.LibraryVariables[librarySet.Id] = librarySetVariableResource;
        }

        // The token is derived from the same variable list used to build the values above, so it
        // reflects exactly the data returned.
        tenantVariableResponse.ConcurrencyToken = TenantVariableProvider.GetConcurrencyKey(tenantVariables);

        return tenantVariableResponse;
    }

    /// <summary>
    /// Returns the ids of static environments only, as typed ids in a set so membership checks are
    /// cheap.
    /// </summary>
    private async Task<HashSet<DeploymentEnvironmentId>> GetAccessibleEnvironmentIds(
        CancellationToken cancellationToken)
    {
        // Access checks are applied to the query results through this wrapper, so the set can be
        // smaller than the space's full list of static environments.
        var access = deploymentEnvironmentStore.ApplyChecksToResultsOnly();
        var environmentQuery = access.Query().Where(d => d.Type == DeploymentEnvironmentType.Static);

        var environmentIdStrings = await environmentQuery.Select(d => d.Id)
            .ToListAsync(cancellationToken);
        return environmentIdStrings.Select(s => s.ToDeploymentEnvironmentId()).ToHashSet();
    }

    private async Task<ILookup<TenantId, TenantVariable>> GetTenantVariablesPerTenant(IEnumerable<Tenant> tenants,
        CancellationToken cancellationToken)
    {
        // Tenant ids are queried in blocks of 500 so each query's Contains list stays bounded; for
        // example, 1200 tenants produce three queries of 500, 500 and 200 ids.
        var tenantBatches = tenants.Select(t => t.Id.ToTenantId()).BatchWithBlockSize(500);
        var allVariables = new List<TenantVariable>();
        foreach (var tenantIdBatch in tenantBatches)
        {
            // This read runs with all permissions, so the variables returned do not depend on the
            // caller's rights over individual tenant variables.
            var batchVariables = await tenantVariableStore.AsUserWithAllPermissions().Query()
                .Where(tv => tenantIdBatch.Contains(tv.TenantId))
                .ToListAsync(cancellationToken);
            allVariables.AddRange(batchVariables);
        }

        // Grouping by TenantId gives BuildTenantVariableResponse constant-time access to one
        // tenant's variables.
        return allVariables.ToLookup(variable => variable.TenantId);
    }


    /// <summary>
    /// Builds one library set's entry for a tenant. Only one of Variables and TenantVariables is
    /// filled; the other stays an empty dictionary.
    /// </summary>
    private GetProjectTenantVariablesBffResponse.TenantVariableResponse.Library GetLibraryVariableSetVariableResource(
        List<TenantVariable> existingValues, LibraryVariableSet libraryVariableSet)
    {
        var templates = libraryVariableSet.Templates.Select(t => t.ToActionTemplateParameterResource()).ToList();

        var templateValuesWithoutScope = new Dictionary<string, PropertyValueResource?>();
        Dictionary<string, GetProjectTenantVariablesBffResponse.TenantCommonVariableBff[]> templateValuesWithScope = new();

        if (commonVariableScopingFeatureToggle.IsEnabled)
        {
            // With the toggle on, values are matched by template id rather than by owner id. Every
            // scoped value is kept, each carrying its environment ids, and grouped into one array
            // per template.
            templateValuesWithScope = existingValues.Where(ev => templates.Any(t => t.Id == ev.VariableTemplateId))
                .Select(ev => new GetProjectTenantVariablesBffResponse.TenantCommonVariableBff(
                    libraryVariableSet.Id.ToLibraryVariableSetId(), ev.VariableTemplateId, ev.Value.ToResource(),
                    new CommonVariableScope(ev.VariableScopes.Select(s => s.EnvironmentId).ToReferenceCollection()))
                )
                .GroupBy(ev => ev.TemplateId)
                .ToDictionary(g => g.Key, g => g.ToArray());
        }
        else
        {
            // With the toggle off, each value is keyed by template id and its first environment
            // id. A value with no scopes gets a null environment id, so a value scoped to Env-1
            // and Env-2 is keyed (template, Env-1).
            var tenantValueGroups = existingValues.Where(ev => ev.OwnerId == libraryVariableSet.Id)
                .ToLookup(
                    v => new VariableTemplateEnvironmentKey(v.VariableTemplateId,
                        v.VariableScopes.Select(vs => vs.EnvironmentId).FirstOrDefault()));

            // No environment id is passed, so the lookup uses (template, null) and only unscoped
            // values reach the flat map.
            templateValuesWithoutScope =
                CreateTemplateValueDictionary(libraryVariableSet.Templates, tenantValueGroups);
        }

        var routes = Route.Api.ForSpace(libraryVariableSet.SpaceId);

        var librarySetResponse =
            new GetProjectTenantVariablesBffResponse.TenantVariableResponse.Library(libraryVariableSet.Id,
                libraryVariableSet.Name)
            {
                Templates = templates,
                Variables = templateValuesWithoutScope,
                TenantVariables = templateValuesWithScope,
                Links = new LinkCollection()
                    .Add("LibraryVariableSet",
                        routes.LibraryVariableSets.Get.Resolve(new { id = libraryVariableSet.Id }))
            };

        return librarySetResponse;
    }

    /// <summary>
    /// Produces a map from template id to the first matching value for the given environment.
    /// Templates with no value, or whose value converts to a null resource, are left out. Template
    /// ids must be distinct, because ToDictionary throws on a duplicate key.
    /// </summary>
    private static Dictionary<string, PropertyValueResource?> CreateTemplateValueDictionary(
            IEnumerable<ActionTemplateParameter> templates,
            ILookup<VariableTemplateEnvironmentKey, TenantVariable> variables,
            DeploymentEnvironmentId? environmentId = null)
        {
            return templates.Select(template =>
            {
                var key = new VariableTemplateEnvironmentKey(template.Id, environmentId);
                // FirstOrDefault picks the first value when several share a key and returns null
                // when none match. A null value is filtered out by the Where below.
                var variable = variables[key].FirstOrDefault();
                PropertyValue? propertyValue = variable?.Value;
                return (templateId: template.Id, templateValue: propertyValue.ToResource());
            })
            .Where(p => p.templateValue is not null)
            .ToDictionary(template => template.templateId, template => template.templateValue);
        }

    /// <summary>
    /// The record's value equality lets two separately built keys with the same template id and
    /// environment id find the same lookup group.
    /// </summary>
    private record VariableTemplateEnvironmentKey(string TemplateId, DeploymentEnvironmentId? EnvironmentId);
}
