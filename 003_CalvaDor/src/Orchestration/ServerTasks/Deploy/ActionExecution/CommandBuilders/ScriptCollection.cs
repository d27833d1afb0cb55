using System.Collections.Generic;
using Octopus.Extensibility.Actions;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    /// <summary>
    /// Maps each script syntax to one script body. A second Add for the same syntax throws, as
    /// Dictionary does.
    /// </summary>
    public class ScriptCollection : Dictionary<ScriptSyntax, string>
    {
        public ScriptCollection() { }

        public ScriptCollection(ScriptSyntax syntax, string script) => Add(syntax, script);
    }
}
