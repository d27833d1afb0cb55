/*
 * Defines the step that stops or removes a Docker resource, giving the shared Docker base
 * DockerStop.ps1 and docker-stop.sh as its two script names. Its Action override delegates to
 * DockerScriptBuilder.Stop.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using System.Collections.Generic;
using CalvaDor.Orchestration.Targets.Scripting;
using JetBrains.Annotations;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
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
        public override string? Keywords => null;
        /// <summary>
        /// It has the same two categories as the run step, so both are listed as built-in Docker
        /// steps.
        /// </summary>
        public override ActionHandlerCategory[] Categories => [ActionHandlerCategory.BuiltInStep, ActionHandlerCategories.Docker];

        public override IEnumerable<string>? Features => null;

        /// <summary>
        /// Passes foo and bar on unchanged and returns the text that DockerScriptBuilder.Stop
        /// builds from them.
        /// </summary>
        protected override string Action(string foo, IActionAndTargetScopedVariables bar)
        {
            return DockerScriptBuilder.Stop(foo, bar);
        }
    }
}
