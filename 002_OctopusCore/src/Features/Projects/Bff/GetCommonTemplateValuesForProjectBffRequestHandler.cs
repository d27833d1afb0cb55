/*
 * Collects, for one project, the value each tenant holds for each template of the project's
 * included library variable sets, one page at a time. LoadData reads the project's tenants, its
 * included sets, and those tenants' variables for the sets that carry no environment scope.
 * BuildOrderedTenantVariableCombinations crosses set, template and tenant in name order, records
 * sets with missing values, then filters and pages the list. The page is nested by set and then
 * template, each value resolved by DetermineVariableValue. Accounts, certificates and worker pools
 * referenced by the page are loaded last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Projects.Bff;

public class GetCommonTemplateValuesForProjectBffRequestHandler : IHandleRequest<GetCommonTemplateValuesForProjectBffRequest, GetCommonTemplateValuesForProjectBffResponse>
{
    private readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
    private readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore;
    private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    private readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
    /// <summary>
    /// Resolves the accounts, certificates and worker pools that the returned templates and values
    /// point to.
    /// </summary>
    private readonly TemplateVariableResourceLoader templateVariableResourceLoader;

    public GetCommonTemplateValuesForProjectBffRequestHandler(IReadOnlyDocumentStore<Tenant, string> tenantStore,
                                                              IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore,
                                                              IReadOnlyDocumentStore<Project, string> projectDocumentStore,
                                                              IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
                                                              TemplateVariableResourceLoader templateVariableResourceLoader)
    {
        this.tenantStore = tenantStore;
        this.tenantVariableStore = tenantVariableStore;
        this.projectDocumentStore = projectDocumentStore;
        this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
        this.templateVariableResourceLoader = templateVariableResourceLoader;
    }

    public async Task<GetCommonTemplateValuesForProjectBffResponse> Handle(GetCommonTemplateValuesForProjectBffRequest request,
                                                                           CancellationToken cancellationToken)
    {
        var (tenants,
            tenantVariables,
            libraryVariableSets
        ) = await LoadData(request.ProjectId, cancellationToken);

        // totalValuesCount counts every combination before filtering and filteredValuesCount
        // counts them after filtering but before paging. The missing set ids come from the whole
        // unfiltered list, so the flag in the response can reflect sets that are not on the
        // current page.
        var (ordered, missingLibraryVariableSetIds, totalValuesCount, filteredValuesCount) = BuildOrderedTenantVariableCombinations(tenants, request, tenantVariables, libraryVariableSets);

        // UseInlineEditing is passed as ignoreDefaultValues. When it is true, a template's default
        // still reports the "default" state but carries a null value.
        var variables = BuildLibraryVariableSetGroups(ordered, tenantVariables, request.UseInlineEditing).ToArray();

        // A template appears once per tenant on the page, so it is de-duplicated by Id before
        // resources are looked up.
        var templates = ordered.Select(t => t.Template).DistinctBy(t => t.Id);
        // Only the templates and values on the current page are scanned, which keeps resource
        // loading bounded by the page size.
        var (accountsById, certificatesById, workerPoolsById) = await templateVariableResourceLoader.GetReferencedResources(request.SpaceId, templates.ToList(), variables.SelectMany(v => v.Templates).SelectMany(v => v.Values).ToArray(), cancellationToken);

        return new GetCommonTemplateValuesForProjectBffResponse(variables, totalValuesCount, filteredValuesCount, missingLibraryVariableSetIds.Count != 0, missingLibraryVariableSetIds.ToArray(), accountsById, certificatesById, workerPoolsById);
    }

    /// <summary>
    /// The project must be read before the variable query because its included set ids both scope
    /// that query and select which sets are loaded.
    /// </summary>
    async Task<(IReadOnlyCollection<Tenant> tenants, IReadOnlyDictionary<TenantVariableCombinationKey, TenantVariable> tenantVariables, IReadOnlyList<LibraryVariableSet> libraryVariableSets)> LoadData(ProjectId projectId, CancellationToken cancellationToken)
    {
        var tenants = await tenantStore.GetAllForProjectFromFullTableCacheAsync(projectId, cancellationToken);
        var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
        // The included set ids are wrapped so the query can test each variable's OwnerId against
        // them.
        var tenantVariableLookup = await GetTenantVariablesForIncludedLibraryVariableSets(tenants, new ReferenceCollection(project.IncludedLibraryVariableSetIds), cancellationToken);
        var libraryVariableSets = await libraryVariableSetDocumentStore.GetManyAsync(project.IncludedLibraryVariableSetIds, cancellationToken);
        return (tenants, tenantVariableLookup, libraryVariableSets);
    }

    /// <summary>
    /// LINQ-to-Objects GroupBy yields groups in order of first appearance, so the set-name ordering
    /// built earlier carries through. Results are lazy and are materialized by the ToArray in
    /// Handle.
    /// </summary>
    IEnumerable<LibraryVariableSetGroup> BuildLibraryVariableSetGroups(
        IEnumerable<CommonTemplateVariableCombination> combinations,
        IReadOnlyDictionary<TenantVariableCombinationKey, TenantVariable> tenantVariables,
        bool ignoreDefaultValues)
    {
        foreach (var group in combinations.GroupBy(c => c.LibraryVariableSet))
        {
            var lvs = group.Key;
            yield return new LibraryVariableSetGroup(
                new LibraryVariableSetInfo(lvs.Id!, lvs.Name, lvs.Description),
                BuildTemplates(group, tenantVariables, ignoreDefaultValues).ToArray()
            );
        }
    }

    /// <summary>
    /// Grouping within one set keeps the template-name order, and within each template the tenants
    /// stay in name order.
    /// </summary>
    IEnumerable<TemplateWithValues> BuildTemplates(IEnumerable<CommonTemplateVariableCombination> combinations, 
                                                   IReadOnlyDictionary<TenantVariableCombinationKey, TenantVariable> tenantVariables, 
                                                   bool ignoreDefaultValues)
    {
        foreach (var group in combinations.GroupBy(c => c.Template))
        {
            var t = group.Key;
            yield return new TemplateWithValues(
                new CommonTemplateInfo(t.Id!, t.Name, t.Label, t.HelpText, t.DisplaySettings),
                CreateCombinationsForTemplate(tenantVariables, group, ignoreDefaultValues).ToArray()
            );
        }
    }

    /// <summary>
    /// Produces one entry per tenant for a single template. Each entry carries the tenant's display
    /// details with the resolved value and its state.
    /// </summary>
    IEnumerable<CommonTemplateTenantValue> CreateCombinationsForTemplate(IReadOnlyDictionary<TenantVariableCombinationKey, TenantVariable> tenantVariables,
                                                                         IEnumerable<CommonTemplateVariableCombination> combinations,
                                                                         bool ignoreDefaultValues)
    {
        foreach (var combination in combinations)
        {
            var (enteredValue, value, state) = DetermineVariableValue(tenantVariables, combination.Template, combination.Key, ignoreDefaultValues);

            var tenantLogoUrl = combination.Tenant.GenerateLogoUrl();

            yield return CommonTemplateTenantValue.Create(combination.Template.Id, combination.Key.TenantId, combination.Tenant.Name, tenantLogoUrl, combination.Tenant.IsDisabled, value, state, enteredValue);
        }
    }

    /// <summary>
    /// The nested loops walk sets by name, then templates by name, then tenants by name, so the
    /// flat list is already in display order. For example, 2 sets with 3 templates each and 4
    /// tenants give 24 combinations.
    /// </summary>
    static (CommonTemplateVariableCombination[] ordered, HashSet<string> missingLibraryVariableSetIds, int totalValuesCount, int filteredValuesCount) BuildOrderedTenantVariableCombinations(IReadOnlyCollection<Tenant> tenants, GetCommonTemplateValuesForProjectBffRequest request, IReadOnlyDictionary<TenantVariableCombinationKey, TenantVariable> tenantVariables, IReadOnlyList<LibraryVariableSet> libraryVariableSets)
    {
        var combinations = new List<CommonTemplateVariableCombination>();
        var missingLibraryVariableSetIds = new HashSet<string>();

        // Deployment environments are not supported for project templates

        foreach (var lvs in libraryVariableSets.OrderBy(lvs => lvs.Name))
        {
            foreach (var template in lvs.Templates.OrderBy(t => t.Name))
            {
                foreach (var tenant in tenants.OrderBy(t => t.Name))
                {
                    var tenantId = tenant.Id.ToTenantId();
                    // The null environment component matches the keys built in
                    // GetTenantVariablesForIncludedLibraryVariableSets, since only unscoped
                    // variables are loaded.
                    var key = new TenantVariableCombinationKey(template.Id!, tenantId, null);
                    combinations.Add(new CommonTemplateVariableCombination(key, template, tenant, lvs));

                    // The missing check runs on every combination before any filter, so filtering
                    // cannot hide a set's missing values from the response.
                    if (TemplateValueFilters.IsMissing(tenantVariables, template, key))
                    {
                        // A set without an Id cannot be reported, so it is skipped here even
                        // though its combinations stay in the list.
                        if (lvs.Id is not null)
                        {
                            missingLibraryVariableSetIds.Add(lvs.Id);
                        }
                    }
                }
            }
        }

        var filtered = TemplateValueFilters.FilterCommonTemplateValues(combinations, request, tenantVariables).ToArray();
        // Paging is applied after filtering. With 24 filtered entries, Skip 20 and Take 10 return
        // the last 4.
        var orderedAndPaginated = filtered.Skip(request.Skip).Take(request.Take).ToArray();
        return (orderedAndPaginated, missingLibraryVariableSetIds, combinations.Count, filtered.Length);
    }

    /// <summary>
    /// Three cases are possible. A stored tenant variable wins and is marked "overridden".
    /// Otherwise the template default gives "default". With neither, the state is "missing" and the
    /// value is null.
    /// </summary>
    static (string enteredValue, PropertyValueResource? value, string state) DetermineVariableValue(IReadOnlyDictionary<TenantVariableCombinationKey, TenantVariable> tenantVariables,
                                                                                                    ActionTemplateParameter template,
                                                                                                    TenantVariableCombinationKey key,
                                                                                                    bool ignoreDefaultValues)
    {
        if (tenantVariables.TryGetValue(key, out var variableValue))
        {
            // For a stored value, its variable Id serves as enteredValue.
            return (variableValue.Id, variableValue.Value.ToResource(), "overridden");
        }

        if (template.HasDefault)
        {
            // Values that are not stored get a fresh GUID string on every call, so that identifier
            // differs between requests.
            return (Guid.NewGuid().ToString(), ignoreDefaultValues ? null : template.DefaultValue.ToResource(), "default");
        }

        return (Guid.NewGuid().ToString(), null, "missing");
    }

    /// <summary>
    /// Returns the tenant variables keyed by template and tenant. Only variables owned by the
    /// included sets and having no environment scopes are kept.
    /// </summary>
    async Task<IReadOnlyDictionary<TenantVariableCombinationKey, TenantVariable>> GetTenantVariablesForIncludedLibraryVariableSets(IEnumerable<Tenant> tenants, ReferenceCollection libraryVariableSetIds, CancellationToken cancellationToken)
    {
        var tenantVariables = new List<TenantVariable>();

        // Tenant ids are queried in blocks of 500, so a project with 1,200 tenants issues three
        // queries whose results are concatenated.
        foreach (var tenantIdBatch in tenants.Select(t => t.Id.ToTenantId()).BatchWithBlockSize(500))
        {
            tenantVariables.AddRange(await tenantVariableStore.Query()
                                                              .Where(tv => tenantIdBatch.Contains(tv.TenantId))
                                                              .Where(tv => libraryVariableSetIds.Contains(tv.OwnerId))
                                                              .Where(tv => tv.VariableScopes.Select(vs => vs.EnvironmentId).Count() == 0)
                                                              .ToListAsync(cancellationToken));
        }

        // ToDictionary needs each template and tenant pair to be unique among the loaded
        // variables, and a duplicate pair throws.
        return tenantVariables.ToDictionary(v => new TenantVariableCombinationKey(v.VariableTemplateId, v.TenantId, null));
    }
}
