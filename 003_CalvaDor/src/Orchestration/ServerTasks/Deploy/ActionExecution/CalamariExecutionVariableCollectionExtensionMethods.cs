/*
 * Builds the variable set for one script execution on a target. Extra variables are merged into
 * both the manifest's variable dictionary and a copy of its variable collection. The collection
 * supplies which names are sensitive, and the dictionary supplies the final values. A fixed set of
 * Azure path variables has trailing backslashes trimmed. Both the flattened execution collection
 * and an immutable view of the merged dictionary are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public static class CalamariExecutionVariableCollectionExtensionMethods
    {
        // These variables need sanitizing to avoid escaping the current directory we are currently executing scripts in on disk.
        static readonly HashSet<string> AzurePathVariablesToSanitize = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            SpecialVariables.Action.AzureWebApp.PhysicalPath,
            SpecialVariables.Action.AzureCloudServices.PackageExtractionPath,
            SpecialVariables.Action.AzureCloudServices.CloudServiceConfigurationFileRelativePath
        };
        public static (CalamariExecutionVariableCollection, IImmutableVariableDictionary)
            GetExecutionAndTargetVariables(this TargetManifest source, VariableCollection extraVariables)
        {
            // The extra variables are set on top of the manifest's own variables, so this
            // dictionary holds the values that end up in the result.
            var variableDictionary = source.GetVariables().Set(extraVariables);

            // Works on a clone so that AddOrReplaceRange adds the extra variables to the copy
            // rather than to source.VariableCollection.
            var variableCollection = source.VariableCollection.DeepClone();
            variableCollection.AddOrReplaceRange(extraVariables.ToList());

            // Sensitivity is matched by name only. If any entry with a given name is sensitive,
            // every emitted value under that name is flagged.
            var sensitiveVariableKeys = variableCollection
                .Where(vd => vd.IsSensitive).Select(vd => vd.Name).ToHashSet();

            var result = new CalamariExecutionVariableCollection();
            // TrimEnd strips every trailing backslash, not just one. For example, a PhysicalPath
            // of "site\wwwroot\\" becomes "site\wwwroot", while other keys keep their values
            // unchanged.
            result
                .AddRange(variableDictionary.Select(kvp => new CalamariExecutionVariable(
                    kvp.Key, 
                    AzurePathVariablesToSanitize.Contains(kvp.Key) ? kvp.Value.TrimEnd('\\') : kvp.Value, 
                    sensitiveVariableKeys.Contains(kvp.Key)
                )));
            return (result, variableDictionary.Immutable());
        }
    }
}
