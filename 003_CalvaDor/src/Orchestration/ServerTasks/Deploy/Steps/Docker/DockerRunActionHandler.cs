/*
 * Docker step that runs a container from a registry. It names DockerRun.ps1 and docker-run.sh as
 * its scripts, and its Action hands each loaded script and the step variables to the script
 * builder's Run method. Command assembly and script loading come from the base class.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Docker
{
    public class DockerRunActionHandler : DockerActionHandlerBase
    {
        public DockerRunActionHandler(DockerScriptBuilder dockerScriptBuilder) : base(dockerScriptBuilder, "DockerRun.ps1", "docker-run.sh")
        {
        }

        public override string Id => SpecialVariables.Action.Docker.ActionTypeNameForRun;
        public override string Name => "Run a Docker Container";
        public override string Description => "Run a Docker Container sourced from a Container Registry.";
        /// <summary>
        /// This step has no keywords, and Features below is null as well.
        /// </summary>
        public override string? Keywords => null;

        public override ActionHandlerCategory[] Categories => new[]
        {
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategories.Docker
        };

        public override IEnumerable<string>? Features => null;

        /// <summary>
        /// Called by the base class twice per command, once with the PowerShell body and once with
        /// the Bash body.
        /// </summary>
        protected override string Action(string foo, IActionAndTargetScopedVariables bar)
        {
            return DockerScriptBuilder.Run(foo, bar);
        }
    }
}
