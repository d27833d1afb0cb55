/*
 * Narrows a sequence of template-variable combinations, each identified by a template, tenant and
 * environment key, using the criteria in a GetCommonTemplateValuesForProjectBffRequest. Each
 * populated criterion wraps the sequence in another lazy Where, so every active filter must hold
 * and nothing runs until the caller enumerates the result. IsOverridden and IsMissing decide value
 * status by looking up a combination's key in the supplied tenant-variable dictionary, which
 * relies on the key record's value equality.
 */
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Projects.Bff;

public static class TemplateValueFilters
{
    public static IEnumerable<CommonTemplateVariableCombination> FilterCommonTemplateValues(
        IEnumerable<CommonTemplateVariableCombination> combinations,
        GetCommonTemplateValuesForProjectBffRequest filter,
        IReadOnlyDictionary<TenantVariableCombinationKey, TenantVariable> tenantVariables)
    {
        // Matches case-insensitively on either the template's display name or its variable name; a
        // null display name simply fails that half.
        if (!string.IsNullOrWhiteSpace(filter.FilterByName))
        {
            combinations = combinations.Where(c =>
                (c.Template.Name?.Contains(filter.FilterByName, StringComparison.OrdinalIgnoreCase) == true) ||
                c.Template.VariableName.Contains(filter.FilterByName, StringComparison.OrdinalIgnoreCase));
        }

        // An empty id array means no filtering on that criterion.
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

        if (filter.FilterByTags.Length > 0)
        {
            // Tags are ORed within a tag set and ANDed across sets: given A1 and A2 from set A
            // plus B1 from set B, a tenant must carry (A1 or A2) and B1.
            string[][] tagSets = filter.FilterByTags
                .GroupBy(t => t.TagSetId)
                .Select(set => set.Select(t => t.Value).ToArray())
                .ToArray();

            combinations = combinations.Where(c => tagSets.All(set => set.Any(tag => c.Tenant.GetTenantTags().Contains(tag))));
        }

        // The status string is matched case-sensitively; null or any other value leaves the
        // combinations unfiltered.
        combinations = filter.FilterByValueStatus switch
        {
            "overridden" => combinations.Where(c => IsOverridden(tenantVariables, c.Key)),
            "missing" => combinations.Where(c => IsMissing(tenantVariables, c.Template, c.Key)),
            _ => combinations
        };

        return combinations;
    }

    public static bool IsOverridden(IReadOnlyDictionary<TenantVariableCombinationKey, TenantVariable> tenantVariables, TenantVariableCombinationKey key)
    {
        return tenantVariables.ContainsKey(key);
    }

    public static bool IsMissing(IReadOnlyDictionary<TenantVariableCombinationKey, TenantVariable> tenantVariables, ActionTemplateParameter template, TenantVariableCombinationKey key)
    {
        // The variable is considered missing if the template does not have a default value
        // and the tenant variables do not contain an override
        return !tenantVariables.ContainsKey(key) && !template.HasDefault;
    }
}

/// <summary>
/// As a record, two keys are equal when all three fields are equal, which lets the IsOverridden and
/// IsMissing lookups find a tenant variable by value.
/// </summary>
public record TenantVariableCombinationKey(string TemplateId, TenantId TenantId, DeploymentEnvironmentId EnvironmentId);
public record EnvironmentName(DeploymentEnvironmentId Id, string Name, int SortOrder);
/// <summary>
/// Bundles a combination key with the template, tenant and library variable set that the filters
/// read from.
/// </summary>
public class CommonTemplateVariableCombination(
    TenantVariableCombinationKey key,
    ActionTemplateParameter template,
    Tenant tenant,
    LibraryVariableSet libraryVariableSet)
{
    public TenantVariableCombinationKey Key { get; } = key;
    public ActionTemplateParameter Template { get; } = template;
    public Tenant Tenant { get; } = tenant;
    public LibraryVariableSet LibraryVariableSet { get; } = libraryVariableSet;
}
