using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Core.Model.Variables;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables.Special;
using Octostache;

namespace Octopus.Core.Extensions
{
    public static class VariableDictionaryExtensionMethods
    {
        /// <summary>
        /// Adds variables from another VariableCollection to this VariableDictionary, overwriting
        /// any key/value pairs that already exist.
        /// </summary>
        /// <param name="variableDictionary">The this instance.</param>
        /// <param name="additionalVariables">The additional variables.</param>
        /// <returns>The modified VariableDictionary</returns>
        public static VariableDictionary Set(this VariableDictionary variableDictionary, Octopus.Variables.VariableCollection additionalVariables)
        {
            foreach (var variable in additionalVariables)
            {
                // Later entries with the same name overwrite earlier ones, so the last value in
                // the collection wins.
                variableDictionary[variable.Name] = variable.Value;
            }

            return variableDictionary;
        }

        /// <summary>
        /// Adds variables from another VariableDictionary to this VariableDictionary, overwriting
        /// any key/value pairs that already exist.
        /// </summary>
        /// <param name="variableDictionary">The this instance.</param>
        /// <param name="additionalVariables">The additional variables.</param>
        /// <returns>The modified VariableDictionary</returns>
        public static VariableDictionary Set(this VariableDictionary variableDictionary, VariableDictionary additionalVariables)
        {
            foreach (var keyValuePair in additionalVariables)
            {
                // Existing keys take the incoming value; keys absent from additionalVariables are
                // left untouched.
                variableDictionary[keyValuePair.Key] = keyValuePair.Value;
            }

            return variableDictionary;
        }

        // Action output variables are in the format of
        // Octopus.Action[ActionName].Output.[Variable_Name]
        public static T[]? TryGetArrayActionOutputVariable<T>(this VariableDictionary variableDictionary, string actionName, string variableName, Func<string, T> typeConvertFunc)
        {
            var indexedVariable = variableDictionary.Get(SpecialVariables.GetIndexedActionOutputVariable(actionName, variableName));
            if (string.IsNullOrWhiteSpace(indexedVariable))
                return null;

            // Values are comma separated; blanks are dropped, so "a, ,b" gives two elements and
            // ",," gives an empty array rather than null.
            var arrayVals = indexedVariable.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            // Each remaining element goes through typeConvertFunc, and any exception it throws
            // reaches the caller.
            return arrayVals.Select(typeConvertFunc).ToArray();
        }

        [return: NotNullIfNotNull(nameof(defaultValue))]
        public static T? TryGetActionOutputVariableOrDefault<T>(this VariableDictionary variableDictionary, string actionName, string variableName, T? defaultValue = default)
        {
            var indexedVariable = variableDictionary.Get(SpecialVariables.GetIndexedActionOutputVariable(actionName, variableName));
            // A missing, empty or whitespace value yields defaultValue without any conversion.
            if (string.IsNullOrWhiteSpace(indexedVariable))
                return defaultValue;

            var type = typeof(T);
            // Nullable targets such as int? convert through their underlying type, because
            // Convert.ChangeType rejects Nullable<T> directly.
            var convertType = Nullable.GetUnderlyingType(type) ?? type;
            // Text that does not fit the target type raises a FormatException rather than falling
            // back to the default.
            return (T)Convert.ChangeType(indexedVariable, convertType);
        }

        /// <summary>
        /// Convert a variable dictionary to an immutable variable dictionary
        /// </summary>
        /// <param name="variableDictionary">The variable dictionary to convert to an immutable dictionary</param>
        /// <returns>An immutable dictionary based on the input variable dictionary</returns>
        public static IImmutableVariableDictionary Immutable(this VariableDictionary variableDictionary)
        {
            return new ImmutableVariableDictionary(variableDictionary);
        }

        public static bool IsFromProjectTemplate(this IImmutableVariableDictionary variableDictionary)
        {
            // Only a non-empty project template version counts as coming from a project template.
            return !string.IsNullOrEmpty(variableDictionary.Get(SpecialVariables.Deployment.ProjectTemplate.Version));
        }

        public static bool HasAVariableUniqueToDeployments(this VariableDictionary variableDictionary)
        {
            // A release number is present only in deployment variables, so its presence marks a
            // deployment.
            return !string.IsNullOrEmpty(variableDictionary.Get(SpecialVariables.Release.Number));
        }

        public static bool HasAVariableUniqueToDeployments(this IImmutableVariableDictionary variableDictionary)
        {
            return !string.IsNullOrEmpty(variableDictionary.Get(SpecialVariables.Release.Number));
        }

        /// <summary>
        /// Get a list of the ids of packages whose acquired result returns
        /// a container reference.
        /// </summary>
        public static IList<string> GetContainerPackageNames(this VariableDictionary variables)
        {
            var packageIndexes = variables.GetIndexes(SpecialVariables.Action.Packages.PackageCollection);
            // Only packages whose purpose is exactly the ordinal string "DockerImageReference" are
            // returned, and the value taken is the image name, which may be empty.
            return packageIndexes.Select(packageIndex => new
                {
                    packageIndex,
                    image = variables.Get(SpecialVariables.Action.Packages.Image(packageIndex), string.Empty)
                }).Select(a => new
                {
                    a.packageIndex,
                    a.image,
                    purpose = variables.Get(SpecialVariables.Action.Packages.Purpose(a.packageIndex), string.Empty)
                }).Where(a => a.purpose.Equals("DockerImageReference", StringComparison.Ordinal))
                .Select(a => a.image)
                .ToList();
        }
    }
}
