/*
 * Turns a step package's deployment target metadata into a versioned action handler. GetCommand
 * builds a Calamari execute-manifest command that runs the package's Execute instruction, created
 * with the deployment target inputs variable name. After the manifest variable and the tools are
 * added, GetCommand hands the command's target manifest builder to the input processor. That lets
 * the processor deal with sensitive values in the deployment target inputs and write the results
 * back through the builder's WithVariable. The Factory delegate takes only the metadata; the input
 * processor is the constructor's second argument.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.StepPackages;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public partial class StepPackageDeploymentTargetHealthCheckActionHandler : IVersionedActionHandler
    {
        readonly DeploymentTargetMetadata stepPackageMetadata;
        readonly IStepPackageInputProcessor stepPackageInputProcessor;

        public delegate StepPackageDeploymentTargetHealthCheckActionHandler Factory(DeploymentTargetMetadata stepPackageMetadata);

        public StepPackageDeploymentTargetHealthCheckActionHandler(DeploymentTargetMetadata stepPackageMetadata,
            IStepPackageInputProcessor stepPackageInputProcessor)
        {
            this.stepPackageMetadata = stepPackageMetadata;
            this.stepPackageInputProcessor = stepPackageInputProcessor;
        }

        public string Id => stepPackageMetadata.Id;
        public string Version => stepPackageMetadata.Version.ToString();
        public string Launcher => stepPackageMetadata.Launcher;
        public string Name => stepPackageMetadata.Name;
        public string Description => stepPackageMetadata.Description;

        public string? Keywords => null;

        public bool Prerelease => stepPackageMetadata.Prerelease;
        /// <summary>
        /// Unlike the discovery handler, whether this appears in the picker follows the metadata's
        /// IsAStep flag.
        /// </summary>
        public bool ShowInStepTemplatePickerUI => stepPackageMetadata.IsAStep;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;

        public bool CanRunOnDeploymentTarget => false;

        public string? ReleaseNotesUrl => stepPackageMetadata.ReleaseNotesUrl;
        public ActionHandlerCategory[] Categories => Array.Empty<ActionHandlerCategory>();

        public IEnumerable<string>? Features => null;

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            taskLog.Verbose($"Using step package {Id} v{Version}.");

            var commandBuilder = context.CalamariCommand(CalamariFlavours.CalamariStandard, "execute-manifest");

            // The Execute instruction is created with the variable name
            // Octopus.StepPackages.DeploymentTargetInputs rather than the step executor inputs.
            var instruction =
                InstructionFactory.Create(this, StepPackageCommand.Execute, context.Variables, "Octopus.StepPackages.DeploymentTargetInputs");
            using var instructionBuilder = new InstructionBuilder();
            instructionBuilder.WithInstruction(instruction.Launcher, instruction);

            var manifest = instructionBuilder.BuildManifest();

            commandBuilder.WithVariable("Octopus.Steps.Manifest", manifest, true);

            foreach (var tool in instruction.ToolsToInstall().EnumerateWithNoDuplicates())
            {
                commandBuilder.WithTool(tool);
            }

            // Input processing runs last, once the manifest variable and tools are on the command.
            // It uses this handler's own Id and Version, not a version read from variables as the
            // step handler does for targets.
            ProcessInputs(Id, Version, commandBuilder.GetTargetManifestBuilder(), taskLog);

            return commandBuilder;
        }

        /// <summary>
        /// Passes the builder's variables for reading and its WithVariable method as the callback
        /// for writing processed values, with the task log serving as the ILog.
        /// </summary>
        private void ProcessInputs(string id, string version, ITargetManifestBuilder builder, ILog log)
        {
            stepPackageInputProcessor.ProcessDeploymentTargetSensitiveValueInInputs(id,
                version,
                builder.Variables,
                builder.WithVariable,
                log);
        }
    }
}
