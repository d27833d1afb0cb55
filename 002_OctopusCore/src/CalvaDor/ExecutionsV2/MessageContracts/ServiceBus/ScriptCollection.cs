/*
 * Maps each script syntax to one script body. It can be built empty, from a single syntax and
 * body, or from existing pairs, and as a dictionary it throws on a duplicate syntax key.
 */
using System.Collections.Generic;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus
{
    public class ScriptCollection : Dictionary<ScriptSyntax, string>
    {
        public ScriptCollection() { }

        public ScriptCollection(ScriptSyntax scriptSyntax, string scriptBody) => Add(scriptSyntax, scriptBody);

        public ScriptCollection(IEnumerable<KeyValuePair<ScriptSyntax, string>> scripts) : base(scripts) { }
    }
}
