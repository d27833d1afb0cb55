/*
 * Narrows sequences of scoped tenant template-value combinations, common (library variable set)
 * and project, by the fields of a request. Each method chains deferred Where clauses for every
 * filter the request sets, so nothing runs until the caller enumerates the result, and
 * tenantVariables is read at that time. The value-status filters use IsOverridden and IsMissing,
 * which look up a combination's key in that dictionary of stored tenant variables.
 */
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Projects.Bff;

public static class ScopedTemplateValueFilters
{
    public static IEnumerable<ScopedCommonTemplateVariableCombination> FilterCommonTemplateValues(
        IEnumerable<ScopedCommonTemplateVariableCombination> combinations,
        GetScopedCommonTemplateValuesForProjectBffRequest filter,
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables)
    {
        // The name filter is a case-insensitive substring match against either the template's
        // display name (a null name counts as no match) or its variable name.
        if (!string.IsNullOrWhiteSpace(filter.FilterByName))
        {
            combinations = combinations.Where(c =>
                (c.Template.Name?.Contains(filter.FilterByName, StringComparison.OrdinalIgnoreCase) ?? false) ||
                c.Template.VariableName.Contains(filter.FilterByName, StringComparison.OrdinalIgnoreCase));
        }
        // An empty ID array applies no filter; otherwise the combination's library variable set ID
        // must be one of those listed.
        if (filter.FilterByLibraryVariableSetIds.Length > 0)
        {
            combinations = combinations.Where(c =>
                filter.FilterByLibraryVariableSetIds.Contains(c.LibraryVariableSet.Id.ToLibraryVariableSetId()));
        }
        if (filter.FilterByTenants.Length > 0)
        {
            combinations = combinations.Where(c =>
                filter.FilterByTenants.Contains(c.Tenant.Id.ToTenantId()));
        }
        if (filter.FilterByEnvironments.Length > 0)
        {
            // A combination with no environment scope passes any environment filter; a scoped one
            // passes when at least one of its environments was requested.
            combinations = combinations.Where(c =>
                c.Key.EnvironmentIds.Count == 0 ||
                c.Key.EnvironmentIds.Any(envId => filter.FilterByEnvironments.Contains(envId)));
        }
        if (filter.FilterByTags.Length > 0)
        {
            // Tags are grouped by tag set, and a tenant must match at least one tag in every set.
            // For example, filter tags A/x, A/y and B/z keep tenants tagged (x or y) and z.
            var tagSets = filter.FilterByTags.GroupBy(t => t.TagSetId).Select(set => set.Select(t => t.Value).ToArray()).ToArray();
            combinations = combinations.Where(c =>
                tagSets.All(set =>
                    set.Any(tag => c.Tenant.GetTenantTags().Contains(tag))));
        }
        // Status values are compared case-sensitively; any other value, including null, leaves the
        // sequence unfiltered.
        combinations = filter.FilterByValueStatus switch
        {
            "overridden" => combinations.Where(c => IsOverridden(tenantVariables, c.Key)),
            "missing" => combinations.Where(c => IsMissing(tenantVariables, c.Template, c.Key)),
            _ => combinations,
        };
        return combinations;
    }

    /// <summary>
    /// Same pipeline as FilterCommonTemplateValues, with a template ID filter in place of the
    /// library variable set filter.
    /// </summary>
    public static IEnumerable<ScopedProjectTemplateVariableCombination> FilterProjectTemplateValues(
        IEnumerable<ScopedProjectTemplateVariableCombination> combinations,
        GetScopedProjectTemplateValuesForProjectBffRequest filter,
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables)
    {
        if (!string.IsNullOrWhiteSpace(filter.FilterByName))
        {
            combinations = combinations.Where(c =>
                (c.Template.Name?.Contains(filter.FilterByName, StringComparison.OrdinalIgnoreCase) ?? false) ||
                c.Template.VariableName.Contains(filter.FilterByName, StringComparison.OrdinalIgnoreCase));
        }
        // When an ID is given, only combinations for exactly that template survive.
        if (filter.FilterByTemplateId != null)
        {
            combinations = combinations.Where(c =>
                c.Template.Id == filter.FilterByTemplateId.Value);
        }
        if (filter.FilterByTenants.Length > 0)
        {
            combinations = combinations.Where(c =>
                filter.FilterByTenants.Contains(c.Tenant.Id.ToTenantId()));
        }
        if (filter.FilterByEnvironments.Length > 0)
        {
            combinations = combinations.Where(c =>
                c.Key.EnvironmentIds.Count == 0 ||
                c.Key.EnvironmentIds.Any(envId => filter.FilterByEnvironments.Contains(envId)));
        }
        if (filter.FilterByTags.Length > 0)
        {
            var tagSets = filter.FilterByTags.GroupBy(t => t.TagSetId).Select(set => set.Select(t => t.Value).ToArray()).ToArray();

            combinations = combinations.Where(c =>
                tagSets.All(set =>
                    set.Any(tag => c.Tenant.GetTenantTags().Contains(tag))));
        }
        combinations = filter.FilterByValueStatus switch
        {
            "overridden" => combinations.Where(c => IsOverridden(tenantVariables, c.Key)),
            "missing" => combinations.Where(c => IsMissing(tenantVariables, c.Template, c.Key)),
            _ => combinations,
        };
        return combinations;
    }

    /// <summary>
    /// A value counts as overridden when a tenant variable is stored under an equal key, using the
    /// key's set-based equality.
    /// </summary>
    public static bool IsOverridden(
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables,
        ScopedTenantVariableCombinationKey key) => tenantVariables.ContainsKey(key);

    /// <summary>
    /// Missing means no stored value and no template default to fall back on, so a template that
    /// has a default is never missing.
    /// </summary>
    public static bool IsMissing(
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables,
        Model.Projects.ActionTemplateParameter template,
        ScopedTenantVariableCombinationKey key) => !tenantVariables.ContainsKey(key) && !template.HasDefault;
}
