/*
 * Exposes a step package's deployment target metadata as a versioned action handler that runs
 * target discovery. Id, Version, Name and the other identity properties are read from the
 * DeploymentTargetMetadata given to the constructor. The handler is hidden from the step template
 * picker and does not run on a deployment target. GetCommand builds a Calamari execute-manifest
 * command whose manifest holds one Discover instruction, and it adds the tools that instruction
 * needs.
 */
using System.Collections.Generic;
using Octopus.Core.StepPackages;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public partial class StepPackageDeploymentTargetDiscoveryActionHandler : IVersionedActionHandler
    {
        readonly DeploymentTargetMetadata deploymentTargetMetadata;

        public StepPackageDeploymentTargetDiscoveryActionHandler(DeploymentTargetMetadata deploymentTargetMetadata)
        {
            this.deploymentTargetMetadata = deploymentTargetMetadata;
        }

        public string Id => deploymentTargetMetadata.Id;
        public string Version => deploymentTargetMetadata.Version.ToString();
        public string Launcher => deploymentTargetMetadata.Launcher;
        public string Name => deploymentTargetMetadata.Name;
        public string Description => deploymentTargetMetadata.Description;

        public string? Keywords => null;

        public bool Prerelease => deploymentTargetMetadata.Prerelease;
        public bool ShowInStepTemplatePickerUI => false;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;

        public bool CanRunOnDeploymentTarget => false;

        public string? ReleaseNotesUrl => deploymentTargetMetadata.ReleaseNotesUrl;

        public ActionHandlerCategory[] Categories => [];

        public IEnumerable<string>? Features => null;

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            // Logs the package Id and version, taken from the metadata, before the command is
            // built.
            taskLog.Verbose($"Using step package {Id} v{Version}.");

            var commandBuilder = context.CalamariCommand(CalamariFlavours.CalamariStandard, "execute-manifest");

            // Unlike the health check and step handlers, this uses the Discover command and is
            // created with the variable name Octopus.TargetDiscovery.Context.
            var instruction = InstructionFactory.Create(this, StepPackageCommand.Discover, context.Variables, "Octopus.TargetDiscovery.Context");
            // The builder is disposed at the end of the method, after BuildManifest has already
            // run.
            using var instructionBuilder = new InstructionBuilder();
            instructionBuilder.WithInstruction(instruction.Launcher, instruction);

            var manifest = instructionBuilder.BuildManifest();

            commandBuilder.WithVariable("Octopus.Steps.Manifest", manifest, true);

            // Each required tool is added only once; duplicates are dropped before they reach the
            // command builder.
            foreach (var tool in instruction.ToolsToInstall().EnumerateWithNoDuplicates())
            {
                commandBuilder.WithTool(tool);
            }

            return commandBuilder;
        }
    }
}
