/*
 * Indexes tenant variables by template, tenant and environment id for per-combination lookup, and
 * counts variables per template id for missing-value detection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Projects.Bff;

public class TenantVariablesLookup
{
    private readonly Dictionary<TenantVariableCombinationKey, TenantVariable> byCombinationKey;
    private readonly Dictionary<string, int> variablesPerTemplate;

    public TenantVariablesLookup(IEnumerable<TenantVariable> variables)
    {
        byCombinationKey = new Dictionary<TenantVariableCombinationKey, TenantVariable>();

        variablesPerTemplate = new Dictionary<string, int>();

        foreach (var variable in variables)
        {
            // The environment is the first scope's environment id, or the default value when there
            // are no scopes. A later variable with the same key replaces an earlier one, but both
            // are still counted.
            var key = new TenantVariableCombinationKey(
                variable.VariableTemplateId,
                variable.TenantId,
                variable.VariableScopes.Select(vs => vs.EnvironmentId).FirstOrDefault()
            );
            byCombinationKey[key] = variable;

            // Adds a zero entry when absent and increments it in place with a single hash lookup.
            ref var count = ref CollectionsMarshal.GetValueRefOrAddDefault(variablesPerTemplate, variable.VariableTemplateId, out var _);
            count++;
        }
    }

    /// <summary>
    /// An unknown template id counts as 0.
    /// </summary>
    public int CountPerTemplate(string templateId) => variablesPerTemplate.GetValueOrDefault(templateId);

    public bool TryGetVariable(TenantVariableCombinationKey key, out TenantVariable? variable) =>
        byCombinationKey.TryGetValue(key, out variable);
}
