/*
 * Holds script-module names already in the [*] form that GetVariablePattern produces from indexed
 * names.
 */
namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers.Variables;

public class IgnoredModuleVariables
{
    public static string[] VariablesToIgnore =
    {
        "Octopus.Script.Module[*]",
        "Octopus.Script.Module.Language[*]"
    };
}
