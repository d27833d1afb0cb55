/*
 * Reads a variable declaration as a bool or an int. A literal value is parsed directly; otherwise
 * all variables are resolved under the declaration's own scope, and the value stored under its
 * name is read.
 */
using Octopus.Variables;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

public static class VariableDeclarationExtensionMethods
{
    public static bool EvaluateFlag(this VariableDeclaration variableDeclaration, ReadOnlyVariableCollection allVariables,
        BaseTagTesterFactory tagTesterFactory, bool defaultIfUnsetOrCannotParse)
    {
        // bool.TryParse ignores case and surrounding white space, so "TRUE" returns true at once.
        // Any other text, such as a reference to another variable, falls through to scoped
        // resolution.
        if (bool.TryParse(variableDeclaration.Value, out var result)) return result;
            
        var scopeScenario = new ScopeScenario(variableDeclaration.Scope);
        return allVariables
            .ToDictionary(scopeScenario, tagTesterFactory)
            .GetFlag(variableDeclaration.Name, defaultIfUnsetOrCannotParse);
    }

    public static int? EvaluateInt32(this VariableDeclaration variableDeclaration, ReadOnlyVariableCollection allVariables,
        BaseTagTesterFactory tagTesterFactory)
    {
        if (int.TryParse(variableDeclaration.Value, out var result)) return result;
            
        var scopeScenario = new ScopeScenario(variableDeclaration.Scope);
        return allVariables.ToDictionary(scopeScenario, tagTesterFactory).GetInt32(variableDeclaration.Name);
    }
}
