/*
 * Gives script bootstrappers a helper that copies variable declarations into a new Octostache
 * VariableDictionary and returns an empty dictionary for null input.
 */
using System.Collections.Generic;
using Octostache;
using Octopus.Variables;

namespace CalvaDor.Orchestration.Targets.Scripting.Bootstrappers
{
    public abstract class ScriptBootstrapper
    {
        protected ScriptBootstrapper()
        {
        }

        public static VariableDictionary ToDictionary(IEnumerable<VariableDeclaration> variables)
        {
            if (variables == null)
                return new VariableDictionary();

            var result = new VariableDictionary();

            // Declarations are set in order, so a repeated name keeps its last value.
            foreach (var variable in variables)
                result.Set(variable.Name, variable.Value);

            return result;
        }
    }
}
