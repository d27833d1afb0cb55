/*
 * Answers a request for one project's library variable set template values across its tenants,
 * returning one filtered page grouped by variable set and then by template. Handle first loads the
 * tenants, the project, the tenant variables owned by the project's included library variable
 * sets, and those sets. It then builds every set/template/tenant/scope combination in name order,
 * filters and pages them, groups the page, and loads the accounts, certificates and worker pools
 * that the page's templates and values reference. The response also carries counts before and
 * after filtering and the ids of sets reported as missing values.
 */
using Octopus.Core.Extensions;
using System.Linq;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.WorkerPools;
namespace Octopus.Core.Features.Projects.Bff;

public class GetScopedCommonTemplateValuesForProjectBffRequestHandler : IHandleRequest<GetScopedCommonTemplateValuesForProjectBffRequest, GetScopedCommonTemplateValuesForProjectBffResponse>
{
    readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
    readonly ScopedTemplateVariableService scopedTemplateVariableService;
    readonly TemplateVariableResourceLoader templateVariableResourceLoader;

    public GetScopedCommonTemplateValuesForProjectBffRequestHandler(
        IReadOnlyDocumentStore<Tenant, string> tenantStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
        ScopedTemplateVariableService scopedTemplateVariableService,
        TemplateVariableResourceLoader templateVariableResourceLoader)
    {
        this.tenantStore = tenantStore;
        this.projectDocumentStore = projectDocumentStore;
        this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
        this.scopedTemplateVariableService = scopedTemplateVariableService;
        this.templateVariableResourceLoader = templateVariableResourceLoader;
    }

    public async Task<GetScopedCommonTemplateValuesForProjectBffResponse> Handle(
        GetScopedCommonTemplateValuesForProjectBffRequest request,
        CancellationToken cancellationToken)
    {
        // The lookup loaded here is used twice: to decide which combinations exist and, later, to
        // resolve each combination's value.
        var (tenants, tenantVariableLookup, libraryVariableSets) = await LoadData(request.ProjectId, cancellationToken);

        // orderedTenantVariables holds only the requested page. For example, with 120
        // combinations, 30 passing the filter, Skip 10 and Take 20, the page holds 20 entries and
        // the counts are 120 and 30.
        var (orderedTenantVariables, missingLibraryVariableSetIds, totalValuesCount, filteredValuesCount) = BuildOrderedTenantVariableCombinations(
            tenants, request, tenantVariableLookup, libraryVariableSets);

        // UseInlineEditing is passed on as ignoreDefaultValues to the value resolution. ToArray
        // runs the lazy grouping once, because the result is read again below and returned.
        var variables = BuildLibraryVariableSetGroups(
            orderedTenantVariables,
            tenantVariableLookup,
            request.UseInlineEditing).ToArray();

        // A template appears once per tenant and scope on the page, so it is deduplicated by Id.
        // Only templates on the current page are passed on, so resources are loaded for that page
        // alone.
        var templateParameters = orderedTenantVariables.Select(t => t.Template).DistinctBy(t => t.Id);

        var (accountLookup, certificateLookup, workerPoolLookup) =
            await templateVariableResourceLoader.GetReferencedResources(
                request.SpaceId,
                templateParameters.ToList(),
                variables.SelectMany(v => v.Templates)
                    .SelectMany(v => v.Values).ToArray(),
                cancellationToken);


        return new GetScopedCommonTemplateValuesForProjectBffResponse(
            variables,
            totalValuesCount,
            filteredValuesCount,
            missingLibraryVariableSetIds.Count != 0,
            missingLibraryVariableSetIds.ToArray(),
            accountLookup,
            certificateLookup,
            workerPoolLookup);
    }

    async Task<(
        IReadOnlyCollection<Tenant> tenants,
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariableLookup,
        IReadOnlyList<LibraryVariableSet> libraryVariableSets)> LoadData(
        ProjectId projectId,
        CancellationToken cancellationToken)
    {
        var tenants = await tenantStore.GetAllForProjectFromFullTableCacheAsync(projectId, cancellationToken);

        // The project is needed for its included library variable set ids, which restrict both the
        // variable lookup and the sets loaded below.
        var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);

        // Only variables whose owner is a library variable set among the project's included sets
        // are returned. They are keyed by tenant/template/scope combination.
        var tenantVariableLookup = await scopedTemplateVariableService.GetTenantVariablesByOwner(
            tenants,
            TenantVariableSetOwnerType.LibraryVariableSet,
            new ReferenceCollection(project.IncludedLibraryVariableSetIds),
            cancellationToken);

        var libraryVariableSets = await libraryVariableSetDocumentStore.GetManyAsync(project.IncludedLibraryVariableSetIds, cancellationToken);

        return (tenants, tenantVariableLookup, libraryVariableSets);
    }

    IEnumerable<ScopedLibraryVariableSetGroup> BuildLibraryVariableSetGroups(
        IEnumerable<ScopedCommonTemplateVariableCombination> combinations,
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables,
        bool ignoreDefaultValues)
    {
        // GroupBy keeps first-appearance order, so groups follow the set-name order fixed when the
        // combinations were built. All combinations of a set carry the same instance from that
        // loop, so they fall into one group.
        foreach (var group in combinations.GroupBy(c => c.LibraryVariableSet))
        {
            var libraryVariableSet = group.Key;
            yield return new ScopedLibraryVariableSetGroup(
                new(libraryVariableSet.Id, libraryVariableSet.Name, libraryVariableSet?.Description),
                BuildTemplates(group, tenantVariables, ignoreDefaultValues).ToArray());
        }
    }

    IEnumerable<TemplateWithScopedValues> BuildTemplates(
        IEnumerable<ScopedCommonTemplateVariableCombination> combinations,
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables,
        bool ignoreDefaultValues)
    {
        // Also order-preserving: templates come out in name order, and the values inside each
        // template come out in tenant-name order.
        foreach (var templateGroup in combinations.GroupBy(c => c.Template))
        {
            var template = templateGroup.Key;
            yield return new TemplateWithScopedValues(
                new CommonTemplateInfo(template.Id, template.Name, template.Label, template.HelpText, template.DisplaySettings),
                CreateCombinationsForTemplate(tenantVariables, templateGroup, ignoreDefaultValues).ToArray());
        }
    }

    IEnumerable<ScopedCommonTemplateTenantValue> CreateCombinationsForTemplate(
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables,
        IEnumerable<ScopedCommonTemplateVariableCombination> combinations,
        bool ignoreDefaultValues)
    {
        foreach (var combination in combinations)
        {
            // Resolves the value stored for this combination's key from the lookup. It returns the
            // raw and resolved value, how it matched and the scope it resolved to. The
            // ignoreDefaultValues flag is forwarded unchanged.
            var (variableRawValue, variableValue, matchType, resolvedScope) = ScopedTemplateVariableService.DetermineVariableValue(
                tenantVariables,
                combination.Template,
                combination.Key,
                ignoreDefaultValues);

            // This is computed per combination, so a tenant with several scoped values has its
            // logo URL generated once for each of them.
            var logoUrl = combination.Tenant.GenerateLogoUrl();

            yield return ScopedCommonTemplateTenantValue.Create(
                combination.Template.Id,
                combination.Key.TenantId,
                combination.Tenant.Name,
                logoUrl,
                combination.Tenant.IsDisabled,
                variableValue,
                matchType,
                resolvedScope,
                variableRawValue);
        }
    }

    static (
        ScopedCommonTemplateVariableCombination[] orderedTenantVariables,
        HashSet<string> missingLibraryVariableSetIds,
        int totalValuesCount,
        int filteredValuesCount) BuildOrderedTenantVariableCombinations(
        IReadOnlyCollection<Tenant> tenants,
        GetScopedCommonTemplateValuesForProjectBffRequest request,
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables,
        IReadOnlyList<LibraryVariableSet> libraryVariableSets)
    {
        // For each tenant this gives the deployment environment ids linked to this project only;
        // links to other projects are dropped. ToDictionary throws if two tenants map to the same
        // tenant id.
        var projectEnvironmentsByTenant = tenants.ToDictionary(
            tenant => tenant.Id.ToTenantId(),
            tenant => tenant.ProjectEnvironments
                .Where(tpe => tpe.ProjectId == request.ProjectId)
                .SelectMany(tpe => tpe.DeploymentEnvironmentIds)
                .ToHashSet());
        // The existing keys are indexed once here instead of scanning the lookup for every
        // template and tenant pair.
        var existingKeysLookup = ScopedTemplateVariableService.BuildExistingKeysLookup(tenantVariables);
        var combinations = new List<ScopedCommonTemplateVariableCombination>();
        var missingLibraryVariableSetIds = new HashSet<string>();

        // The nesting fixes the order that paging depends on: set name, then template name, then
        // tenant name. For example, sets A and B, with A holding template x and tenants T1 and T2,
        // yield A/x/T1, then A/x/T2, then everything from B. Repeated requests page consistently
        // while the data is unchanged.
        foreach (var libraryVariableSet in libraryVariableSets.OrderBy(lvs => lvs.Name))
            foreach (var template in libraryVariableSet.Templates.OrderBy(t => t.Name))
                foreach (var tenant in tenants.OrderBy(t => t.Name))
                {
                    var tenantId = tenant.Id.ToTenantId();
                    var tenantCombinationResult = ScopedTemplateVariableService.ProcessTenantTemplateCombination(
                        template, tenantId, projectEnvironmentsByTenant,
                        existingKeysLookup, tenantVariables);

                    // Add combinations for existing variable values
                    combinations.AddRange(tenantCombinationResult.ExistingKeys
                        .Select(key => new ScopedCommonTemplateVariableCombination(key, template, tenant, libraryVariableSet)));

                    // Add combination for default value if needed
                    if (tenantCombinationResult.ShouldAddDefaultKey)
                        combinations.Add(new ScopedCommonTemplateVariableCombination(tenantCombinationResult.DefaultKey, template, tenant, libraryVariableSet));

                    // The null check keeps a null id out of the set. The HashSet lists a set once
                    // even when it is missing for many tenants or templates.
                    if (tenantCombinationResult.IsMissing && libraryVariableSet.Id != null)
                        missingLibraryVariableSetIds.Add(libraryVariableSet.Id);
                }

        // Filtering runs on the full list before paging, so filteredValuesCount covers every match
        // and not just the page.
        var filtered = ScopedTemplateValueFilters.FilterCommonTemplateValues(combinations, request, tenantVariables).ToArray();
        // A Skip past the end, or a Take of zero, gives an empty page while both counts are still
        // reported.
        return ([.. filtered.Skip(request.Skip).Take(request.Take)], missingLibraryVariableSetIds, combinations.Count, filtered.Length);
    }
}
