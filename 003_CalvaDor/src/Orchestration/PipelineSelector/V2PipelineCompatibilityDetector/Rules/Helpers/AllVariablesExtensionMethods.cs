using System.Collections.Generic;
using System.Linq;
using Octopus.Variables;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

public static class AllVariablesExtensionMethods
{
    /// <summary>
    /// Get the integer highest value of the variable.
    /// Despite typically expected to be a single element collection it will filter and resolve the whole collection.
    /// Values that cannot be evaluated as an int use the given default; returns null if the variable is missing or has no values.
    /// </summary>
    public static int? HighestIntValue(this Dictionary<string, List<VariableDeclaration>> variableLookup, string variableName,
        ReadOnlyVariableCollection variables, BaseTagTesterFactory tagTesterFactory, int defaultIfCannotEvaluate, bool ignoreEmptyValues = true)
    {
        // The lookup is keyed by name, so a variable missing from it yields null rather than the
        // default.
        if (variableLookup.TryGetValue(variableName, out var variable))
        {
            // Blank values are dropped before evaluation when ignoreEmptyValues is set, and any
            // value that does not evaluate to an int becomes the default, so the default can win
            // the maximum, e.g. values "3" and "x" with default 10 give 10.
            var values = variable!.Where(x => !ignoreEmptyValues || !string.IsNullOrWhiteSpace(x.Value)).Select(x => x.EvaluateInt32(variables, tagTesterFactory) ?? defaultIfCannotEvaluate).ToList();
            // Every value was filtered out as empty, which is reported the same as a missing
            // variable.
            if (values.Count == 0)
                return null;

            return values.Max();
        }

        return null;
    }
}
