/*
 * Provides helpers on variable collections: one copies a collection with its sensitive values
 * masked, one reads the deployment error, and one reports whether the variables come from a
 * project template.
 */
using System;
using Octopus.Variables;
using System.Linq;
using Octopus.Shared.Security.Masking;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.Variables
{
    public static class VariableCollectionExtensionMethods
    {
        public static VariableCollection MaskAnySensitiveVariables(this VariableCollection variableCollection)
        {
            // Returns a new collection and leaves the input unchanged. Plain declarations are
            // added as the same instances, while sensitive ones are added as duplicates whose
            // value is the mask.
            VariableCollection newVariableCollection = new();
            foreach (var variableDeclaration in variableCollection)
            {
                newVariableCollection.Add(
                    variableDeclaration.IsSensitive
                        ? variableDeclaration.DuplicateWithId(v => v.Value = SensitiveDataMask<object>.Mask)
                        : variableDeclaration
                    );
            }
            return newVariableCollection;
        }
        
        public static string GetDeploymentError(this VariableCollection variableCollection)
        {
            // This takes the first variable with the deployment error name; a missing variable and
            // a null value both lead to the exception below.
            var error = variableCollection.FirstOrDefault(v => v.Name == SpecialVariables.Deployment.Error)?.Value;
            if (error == null)
                throw new InvalidOperationException("Variable collection does not contain an error");
            return error;
        }

        public static bool IsFromProjectTemplate(this ReadOnlyVariableCollection variables)
        {
            // The result is true only when the project template version variable exists and has a
            // non-empty value.
            return !string.IsNullOrEmpty(variables.ToDictionary().Get(SpecialVariables.Deployment.ProjectTemplate.Version));
        }
    }
}
