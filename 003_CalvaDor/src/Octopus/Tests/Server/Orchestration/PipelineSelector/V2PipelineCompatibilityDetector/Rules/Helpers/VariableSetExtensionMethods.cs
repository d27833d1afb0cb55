/*
 * Groups variable declarations into lists keyed by name and ignores scope. The VariableSet
 * overload passes its Variables to the IEnumerable overload, which builds and returns a new
 * dictionary.
 */
using System.Collections.Generic;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Variables;
using Octopus.Variables;

namespace Octopus.Tests.Server.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

public static class VariableSetExtensionMethods
{
    /// <summary>
    ///     Simple method to return each variable, grouped by the variable name. Scopes are not taken
    ///     into account.
    /// </summary>
    public static Dictionary<string, List<VariableDeclaration>> AllVariablesRegardlessOfScope(
        this VariableSet manifest
    )
    {
        return manifest.Variables.AsVariableDeclarationDictionary();
    }

    public static Dictionary<string, List<VariableDeclaration>> AsVariableDeclarationDictionary(
        this IEnumerable<VariableDeclaration> variableDeclarations
    )
    {
        var variableDeclarationDictionary = new Dictionary<string, List<VariableDeclaration>>();
        // Declarations that share a name go into one list in input order. For example, A1, B1, A2
        // gives A→[A1, A2] and B→[B1]. Empty input gives an empty dictionary. The dictionary uses
        // the default comparer, so names that differ only by case get separate lists.
        foreach (var variableDeclaration in variableDeclarations)
            variableDeclarationDictionary.GetOrAdd(variableDeclaration.Name, _ => [])
                .Add(variableDeclaration);

        return variableDeclarationDictionary;
    }
}
