/*
 * Defines the step that runs a Docker container, giving the shared Docker base DockerRun.ps1 and
 * docker-run.sh as its two script names. Its Action override delegates to DockerScriptBuilder.Run.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using System.Collections.Generic;
using CalvaDor.Orchestration.Targets.Scripting;
using JetBrains.Annotations;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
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
        public override string? Keywords => null;
        /// <summary>
        /// These two categories list the step as a built-in Docker step.
        /// </summary>
        public override ActionHandlerCategory[] Categories => [ActionHandlerCategory.BuiltInStep, ActionHandlerCategories.Docker];

        public override IEnumerable<string>? Features => null;

        /// <summary>
        /// Passes foo and bar on unchanged and returns the text that DockerScriptBuilder.Run builds
        /// from them.
        /// </summary>
        protected override string Action(string foo, IActionAndTargetScopedVariables bar)
        {
            return DockerScriptBuilder.Run(foo, bar);
        }
    }
}
