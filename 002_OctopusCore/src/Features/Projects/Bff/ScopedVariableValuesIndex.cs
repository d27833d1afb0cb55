/*
 * Pairs a lookup key with the template and tenant it refers to. The common variant also carries
 * the library variable set that owns the template, which the library variable set filter reads.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Projects.Bff;

public class ScopedCommonTemplateVariableCombination
{
    public ScopedCommonTemplateVariableCombination(
        ScopedTenantVariableCombinationKey key,
        ActionTemplateParameter template,
        Tenant tenant,
        LibraryVariableSet libraryVariableSet)
    {
        Key = key;
        Template = template;
        Tenant = tenant;
        LibraryVariableSet = libraryVariableSet;
    }

    public ScopedTenantVariableCombinationKey Key { get; }

    public ActionTemplateParameter Template { get; }

    public Tenant Tenant { get; }

    public LibraryVariableSet LibraryVariableSet { get; }
}

/// <summary>
/// Project-template counterpart without a library variable set; as a record, its equality compares
/// Key, Template and Tenant.
/// </summary>
public record ScopedProjectTemplateVariableCombination(
    ScopedTenantVariableCombinationKey Key,
    ActionTemplateParameter Template,
    Tenant Tenant);
