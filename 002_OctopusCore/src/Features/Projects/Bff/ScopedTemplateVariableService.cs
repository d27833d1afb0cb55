/*
 * Resolves tenant variable values for template parameters across many tenants at once, including
 * environment-scoped values. GetTenantVariablesByOwner loads the stored variables in batches and
 * indexes them by template, tenant and environment set. BuildExistingKeysLookup regroups those
 * keys per template and tenant. ProcessTenantTemplateCombination uses both to decide whether an
 * unscoped default row is still needed for one tenant and template. DetermineVariableValue then
 * resolves each key to an overridden, missing or default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.Projects.Bff;

/// <summary>
/// Shared logic for processing tenant variables (template parameter / step template) without per-tenant loops.
/// </summary>
public class ScopedTemplateVariableService
{
    /// <summary>
    /// Read-only store; this class only queries it and never writes variables back.
    /// </summary>
    readonly IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore;

    public ScopedTemplateVariableService(IReadOnlyDocumentStore<TenantVariable, string> tenantVariableStore)
    {
        this.tenantVariableStore = tenantVariableStore;
    }

    /// <summary>
    /// Determines a single variable's value (overridden/missing/default) for a tenant-template combination key.
    /// </summary>
    public static (string variableId, PropertyValueResource? value, string source, CommonVariableScope scope) DetermineVariableValue(
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables,
        ActionTemplateParameter template,
        ScopedTenantVariableCombinationKey key,
        bool ignoreDefaultValues)
    {
        // A stored variable wins over the template default, and its own environment scopes become
        // the returned scope.
        if (tenantVariables.TryGetValue(key, out var tenantVariable))
        {
            var environmentIds = tenantVariable.VariableScopes.Select(vs => vs.EnvironmentId).ToReferenceCollection();
            return (tenantVariable.Id, tenantVariable.Value.ToResource(), "overridden", new CommonVariableScope(environmentIds));
        }

        // With no stored value and no template default, the result is "missing" with an empty id,
        // a null value and no environment scope.
        if (!template.HasDefault)
        {
            return (string.Empty, null, "missing", new CommonVariableScope(new ReferenceCollection<DeploymentEnvironmentId>()));
        }

        // When ignoreDefaultValues is true the source still says "default", but the value is null.
        return (
            string.Empty,
            ignoreDefaultValues ? null : template.DefaultValue.ToResource(),
            "default",
            new CommonVariableScope(new ReferenceCollection<DeploymentEnvironmentId>())
        );
    }

    /// <summary>
    /// Fetches all tenant variables for the given owners in batches (avoids row limits) and builds a dictionary keyed by combination.
    /// </summary>
    public async Task<IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable>> GetTenantVariablesByOwner(
        IEnumerable<Tenant> tenants,
        TenantVariableSetOwnerType ownerType,
        IEnumerable<string> ownerIds,
        CancellationToken cancellationToken)
    {
        // Tenant ids are queried 500 at a time, so 1,200 tenants produce three queries covering
        // 500, 500 and 200 tenants.
        var tenantIdBatches = tenants.Select(t => t.Id.ToTenantId()).BatchWithBlockSize(500);

        var allVariables = new List<TenantVariable>();
        foreach (var tenantIdBatch in tenantIdBatches)
        {
            var tenantVariables = await tenantVariableStore.Query()
                .Where(tv => tenantIdBatch.Contains(tv.TenantId))
                .Where(tv => tv.OwnerType == ownerType && ownerIds.Contains(tv.OwnerId))
                .ToListAsync(cancellationToken);
            allVariables.AddRange(tenantVariables);
        }

        // ToDictionary throws if two variables have keys that compare equal, such as the same
        // template, tenant and environment set.
        return allVariables.ToDictionary(
            v => new ScopedTenantVariableCombinationKey(v.VariableTemplateId, v.TenantId, v.VariableScopes.Select(vs => vs.EnvironmentId).ToHashSet()));
    }

    /// <summary>
    /// Builds a lookup: (templateId, tenantId) -> array of existing keys for that combination.
    /// </summary>
    public static Dictionary<(string templateId, TenantId tenantId), ScopedTenantVariableCombinationKey[]> BuildExistingKeysLookup(
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables)
    {
        // Each template and tenant pair maps to all of its keys, so one pair can hold an unscoped
        // key and several environment-scoped keys.
        return tenantVariables.Keys
            .GroupBy(key => (key.TemplateId, key.TenantId))
            .ToDictionary(group => group.Key, group => group.ToArray());
    }

    /// <summary>
    /// For one tenant + template, computes default key, existing keys and whether to include default / missing.
    /// </summary>
    public static TenantTemplateCombinationInfo ProcessTenantTemplateCombination(
        ActionTemplateParameter template,
        TenantId tenantId,
        Dictionary<TenantId, HashSet<CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId>> tenantEnvironmentMap,
        Dictionary<(string templateId, TenantId tenantId), ScopedTenantVariableCombinationKey[]> existingKeysLookup,
        IReadOnlyDictionary<ScopedTenantVariableCombinationKey, TenantVariable> tenantVariables)
    {
        // A tenant absent from the map gets an empty environment set.
        var environmentIds = tenantEnvironmentMap.TryGetValue(tenantId, out var envIds)
            ? envIds
            : new HashSet<CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId>();

        // The default key has no environments, so it matches an unscoped value for this template
        // and tenant.
        var defaultKey = new ScopedTenantVariableCombinationKey(template.Id, tenantId, new HashSet<CalvaDor.MessageContracts.Features.DeploymentEnvironments.DeploymentEnvironmentId>());
        var existingKeys = existingKeysLookup.TryGetValue((template.Id, tenantId), out var keys) ? keys : Array.Empty<ScopedTenantVariableCombinationKey>();

        // Coverage is the union of every existing key's environments. With tenant environments {A,
        // B} and keys scoped {A} and {B}, coverage is complete. An empty tenant environment set
        // always counts as covered.
        var allEnvsCovered = existingKeys.SelectMany(k => k.EnvironmentIds).ToHashSet().IsSupersetOf(environmentIds);
        // With tenant environments {A, B} and only {A} stored, coverage is incomplete, so a
        // default key is added unless an unscoped key already exists.
        var shouldAddDefaultKey = !allEnvsCovered && !existingKeys.Contains(defaultKey);
        // A fully covered combination is never reported as missing.
        var isMissing = !allEnvsCovered && ScopedTemplateValueFilters.IsMissing(tenantVariables, template, defaultKey);

        return new TenantTemplateCombinationInfo(defaultKey, existingKeys, shouldAddDefaultKey, isMissing);
    }
}

/// <summary>
/// Holds the per-tenant, per-template decision from ProcessTenantTemplateCombination, with the keys
/// it was based on.
/// </summary>
public record TenantTemplateCombinationInfo(
    ScopedTenantVariableCombinationKey DefaultKey,
    ScopedTenantVariableCombinationKey[] ExistingKeys,
    bool ShouldAddDefaultKey,
    bool IsMissing);
