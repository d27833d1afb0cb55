/*
 * Docker step that creates a network. It names DockerNetwork.ps1 and docker-network.sh as its
 * scripts, and its Action hands each loaded script and the step variables to the script builder's
 * Network method. Loading the scripts and assembling the run-script command come from the base
 * class.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Docker
{
    public class DockerNetworkActionHandler : DockerActionHandlerBase
    {
        public DockerNetworkActionHandler(DockerScriptBuilder dockerScriptBuilder) : base(dockerScriptBuilder, "DockerNetwork.ps1", "docker-network.sh")
        {
        }

        public override string Id => SpecialVariables.Action.Docker.ActionTypeNameForNetwork;
        public override string Name => "Create a Docker Network";
        public override string Description => "Create a Docker Network for use by Docker Containers.";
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
            return DockerScriptBuilder.Network(foo, bar);
        }
    }
}
