using System.Collections.Generic;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Variables;
using Octopus.Variables;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

/// <summary>
/// Groups variables by name so that a rule can look at every declaration of a name at once,
/// whatever its scope.
/// </summary>
public static class VariableSetExtensionMethods
{
    /// <summary>
    /// Returns a dictionary of all variables, grouped by variable name
    /// </summary>
    public static Dictionary<string, List<VariableDeclaration>> AllVariablesRegardlessOfScope(this VariableSet manifest)
    {
        // Scope is not considered, so declarations that differ only in scope end up in the same
        // list.
        return manifest.Variables.AsVariableDeclarationDictionary();
    }

    /// <summary>
    /// Returns a dictionary of all variables, grouped by variable name
    /// </summary>
    public static Dictionary<string, List<VariableDeclaration>> AsVariableDeclarationDictionary(
        this IEnumerable<VariableDeclaration> variableDeclarations)
    {
        // An empty input gives an empty dictionary. Each key holds at least one declaration, and
        // input order is kept within each list. The key comparison uses the default comparer, so
        // it is case-sensitive.
        var result = new Dictionary<string, List<VariableDeclaration>>();
        foreach (var variableDeclaration in variableDeclarations)
            result.GetOrAdd(variableDeclaration.Name, _ => new List<VariableDeclaration>())
                .Add(variableDeclaration);
        return result;
    }
}
