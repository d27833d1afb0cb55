/*
 * Applies a ScriptOutputActionProcessResult to a target manifest, an action command or a
 * variable-set collection. Each apply method first replaces whole variables and then merges
 * comma-separated list variables through AppendDistinctCommaSeperatedValues, so a variable present
 * in both lists ends with its replacement value plus the appended items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

public static class ScriptOutputActionProcessResultExtensionMethods
{
    public static void ApplyToTargetManifest(this ScriptOutputActionProcessResult scriptOutputActionProcessResult, TargetManifest targetManifest)
    {
        targetManifest.VariableCollection.AddOrReplaceRange(scriptOutputActionProcessResult.TargetManifestVariablesToAddOrReplace.AsReadOnly());

        foreach (var variableDeclaration in scriptOutputActionProcessResult.TargetManifestCommaSeperatedVariablesToAppend)
        {
            targetManifest.VariableCollection.AddOrUpdate(variableDeclaration,
                AppendDistinctCommaSeperatedValues(variableDeclaration));
        }
    }

    /// <summary>
    /// Uses the same global lists as ApplyToVariableSetVariableCollection, so a command and a
    /// variable set given the same result receive matching global changes.
    /// </summary>
    public static void ApplyToActionCommand(this ScriptOutputActionProcessResult scriptOutputActionProcessResult, ActionCommand actionCommand)
    {
        actionCommand.ReplaceGlobalVariables(scriptOutputActionProcessResult.GlobalVariablesToAddOrReplace.AsReadOnly());

        foreach (var variableDeclaration in scriptOutputActionProcessResult.GlobalCommaSeperatedVariablesToAppend)
        {
            actionCommand.AddOrUpdateGlobalVariable(variableDeclaration.Name, variableDeclaration.Value, AppendDistinctCommaSeperatedValues(variableDeclaration),
                variableDeclaration.IsSensitive, variableDeclaration.Scope);
        }
    }

    public static void ApplyToVariableSetVariableCollection(this ScriptOutputActionProcessResult scriptOutputActionProcessResult, VariableCollection variableCollection)
    {
        variableCollection.AddOrReplaceRange(scriptOutputActionProcessResult.GlobalVariablesToAddOrReplace.AsReadOnly());

        foreach (var variableDeclaration in scriptOutputActionProcessResult.GlobalCommaSeperatedVariablesToAppend)
        {
            variableCollection.AddOrUpdate(variableDeclaration, AppendDistinctCommaSeperatedValues(variableDeclaration));
        }
    }

    /// <summary>
    /// Returns an updater for the variable's current value: a null existing value yields the new
    /// value, otherwise both are split on commas, concatenated and de-duplicated in first-seen
    /// order, so existing "a,b" with appended "b,c" gives "a,b,c". A null value to append counts as
    /// an empty string, and items are not trimmed, so "b" and " b" stay distinct.
    /// </summary>
    public static Func<string, string> AppendDistinctCommaSeperatedValues(VariableDeclaration variableDeclaration)
    {
        var valueToAppend = variableDeclaration.Value ?? "";
        return existingValue =>
        {
            if (existingValue is null)
            {
                return valueToAppend;
            }

            var existingValues = existingValue.Split(",");
            var valuesToAppend = valueToAppend.Split(",");
            return string.Join(",", existingValues.Concat(valuesToAppend).Distinct());
        };
    }
}
