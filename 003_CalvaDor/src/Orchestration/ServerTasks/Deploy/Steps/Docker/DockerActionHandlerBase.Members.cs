using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Docker
{
    /// <summary>
    /// The members each Docker step names for itself, and the script builder it is given.
    /// </summary>
    public abstract partial class DockerActionHandlerBase
    {
        protected DockerScriptBuilder DockerScriptBuilder { get; }

        public abstract string Id { get; }
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string? Keywords { get; }
        public abstract ActionHandlerCategory[] Categories { get; }
        public abstract IEnumerable<string>? Features { get; }

        /// <summary>
        /// Turns a loaded script template into the script run for the step, using its variables.
        /// </summary>
        protected abstract string Action(string script, IActionAndTargetScopedVariables variables);
    }
}
