/*
 * Finds the prompted variables that apply to a deployment environment and pairs each with the
 * value a caller supplies. GetPromptedDeclarations merges the release's variables with the library
 * variables and keeps the prompted ones whose scope matches the environment. GetPromptedValues
 * then asks the provider for each declaration by id and name and stores the trimmed answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Resources;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    internal class PromptedValue
    {
        public VariableDeclaration Declaration { get; set; }
        public string ProvidedValue { get; set; }

        public static List<PromptedValue> GetPromptedValues(Func<string, string, string> promptedVariableProvider, DeploymentEnvironment environment, VariableSet releaseVariables, VariableCollection libraryVariables)
        {
            return GetPromptedDeclarations(environment, releaseVariables, libraryVariables)
                .Select(variable => new { variable,
                    providedValue = promptedVariableProvider(variable.Id, variable.Name)
                })
                .Select(a => new {a, isRequired = a.variable.Prompt.Required})
                .Select(a => new PromptedValue {Declaration = a.a.variable, ProvidedValue = a.a.providedValue?.Trim()})
                .ToList();
        }

        public static List<VariableDeclaration> GetPromptedDeclarations(DeploymentEnvironment environment, VariableSet releaseVariables, VariableCollection libraryVariables)
        {
            // Use the unscoped value as our starting point
            var criteria = new ScopeScenario(new ScopeSpecificationBuilder
            {
                [ScopeField.Project] = null,
                [ScopeField.Machine] = null,
                [ScopeField.Environment] = environment.Id,
                [ScopeField.Channel]  = null,
                [ScopeField.Step] = null
            });

            return releaseVariables.Variables.Concat(libraryVariables)
                .Where(v => v.IsPrompted)
                .Where(v => v.Scope != null && criteria.AppliesTo(v.Scope))
                .ToList();
        }
    }
}
