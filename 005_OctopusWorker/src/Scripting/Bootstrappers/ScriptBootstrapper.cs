/*
 * Builds an Octostache variable dictionary from variable declarations, keyed by name. A null
 * sequence gives an empty dictionary.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Variables;
using Octostache;

namespace Octopus.Worker.Scripting.Bootstrappers
{
    public abstract class ScriptBootstrapper
    {
        public static VariableDictionary ToDictionary(IEnumerable<VariableDeclaration> variables)
        {
            if (variables == null) return new VariableDictionary();

            var d = new VariableDictionary();
            foreach (var v in variables)
            {
                d.Set(v.Name, v.Value);
            }

            return d;
        }
    }
}
