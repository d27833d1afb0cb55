/*
 * Returns a prompted variable's value from an optional dictionary of overrides, looked up by a
 * caller-supplied key selector, and otherwise falls back to the declaration's own value.
 */
using System;
using System.Collections.Generic;
using Octopus.Variables;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy;

public class OverridenValuesPromptedVariableValueProvider : IPromptedVariableValueProvider
{
    readonly IReadOnlyDictionary<string, string?>? overriddenValues;
    readonly Func<VariableDeclaration, string> keySelector;

    public OverridenValuesPromptedVariableValueProvider(IReadOnlyDictionary<string, string?>? overriddenValues, Func<VariableDeclaration, string> keySelector)
    {
        this.overriddenValues = overriddenValues;
        this.keySelector = keySelector;
    }

    public string? GetValue(VariableDeclaration promptedVariable)
    {
        // A key that is present but maps to null yields null rather than the declared value.
        return overriddenValues != null && overriddenValues.TryGetValue(keySelector(promptedVariable), out var overriddenValue) ? overriddenValue : promptedVariable.Value;
    }
}
