/*
 * Docker step that stops or removes a resource left by an earlier deployment. It names
 * DockerStop.ps1 and docker-stop.sh as its scripts, and its Action hands each loaded script and
 * the step variables to the script builder's Stop method. Command assembly and script loading come
 * from the base class.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Docker
{
    public class DockerStopActionHandler : DockerActionHandlerBase
    {
        public DockerStopActionHandler(DockerScriptBuilder dockerScriptBuilder) : base(dockerScriptBuilder, "DockerStop.ps1", "docker-stop.sh")
        {
        }

        public override string Id => SpecialVariables.Action.Docker.ActionTypeNameForStop;
        public override string Name => "Stop a Docker Resource";
        public override string Description => "Stops or Removes a Docker Resource created by a previous deployment.";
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
            return DockerScriptBuilder.Stop(foo, bar);
        }
    }
}
