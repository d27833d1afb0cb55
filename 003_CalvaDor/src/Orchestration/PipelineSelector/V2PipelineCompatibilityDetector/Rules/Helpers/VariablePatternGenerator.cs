/*
 * Rewrites a variable name into a pattern by replacing each bracketed index with [*], so
 * Octopus.Script.Module[Foo] becomes Octopus.Script.Module[*].
 */
using System.Text.RegularExpressions;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

public static partial class VariablePatternGenerator
{
    [GeneratedRegex(@"\[(?:.*?)\]\.")]
    private static partial Regex PatternWithDot();

    [GeneratedRegex(@"\[(?:.*?)\]")]
    private static partial Regex Pattern();

    public static string GetVariablePattern(string variableName)
    {
        // Bracket-then-dot segments are replaced first, e.g. Action[Step A].Name gives
        // Action[*].Name; brackets with no dot after them are left for the second pass.
        variableName = PatternWithDot().Replace(variableName, "[*].");
        return Pattern().Replace(variableName, "[*]");
    }
}
