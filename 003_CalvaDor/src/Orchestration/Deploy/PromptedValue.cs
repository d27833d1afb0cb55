/*
 * Finds variables that are prompted for at deploy time and pairs each with the value supplied for
 * it. GetPromptedDeclarations finds which variables qualify, and GetPromptedValues asks the
 * provider for each one by its Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Resources;

namespace CalvaDor.Orchestration.Deploy
{
    class PromptedValue
    {
        public VariableDeclaration Declaration { get; set; }
        public string ProvidedValue { get; set; }

        public static List<PromptedValue> GetPromptedValues(Func<string, string> promptedVariableProvider, DeploymentEnvironment environment, VariableSet releaseVariables, VariableCollection libraryVariables)
        {
            // A null answer becomes an empty string and the result is trimmed, so "  abc " gives
            // "abc" and ProvidedValue is never null. The Required flag is read but does not affect
            // the result.
            return GetPromptedDeclarations(environment, releaseVariables, libraryVariables)
                .Select(variable => new {variable, providedValue = promptedVariableProvider(variable.Id)})
                .Select(a => new {a, required = a.variable.Prompt.Required})
                .Select(a => new PromptedValue {Declaration = a.a.variable, ProvidedValue = (a.a.providedValue ?? string.Empty).Trim()})
                .ToList();
        }

        public static List<VariableDeclaration> GetPromptedDeclarations(DeploymentEnvironment environment, VariableSet releaseVariables, VariableCollection libraryVariables)
        {
            // Of the scope fields, only Environment is given a value here; Role, Action, Machine
            // and TenantTag are set to null.
            var specification = new ScopeSpecificationBuilder
            {
                [ScopeField.Role] = null,
                [ScopeField.Action] = null,
                [ScopeField.Environment] = (ScopeValue)environment.Id,
                [ScopeField.Machine] = null,
                [ScopeField.TenantTag] = null
            };
            var scenario = new ScopeScenario(specification);

            // Release variables come before library variables, and duplicates are kept. Variables
            // with a null Scope are left out.
            return releaseVariables.Variables.Concat(libraryVariables)
                .Where(v => v.IsPrompted)
                .Where(v => v.Scope != null && scenario.AppliesTo(v.Scope))
                .ToList();
        }
    }
}
