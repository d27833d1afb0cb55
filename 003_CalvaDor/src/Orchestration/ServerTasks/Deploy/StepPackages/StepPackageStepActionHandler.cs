/*
 * Wraps a deployment step package as a versioned action handler and builds the Calamari
 * execute-manifest command that runs it. GetCommand parses the step inputs JSON and asks the
 * instruction coordinator for package manipulation instructions. It then wraps the package's own
 * Execute instruction with optional Calamari pre- and post-instructions. All instructions are
 * folded into one manifest and a de-duplicated tool list. ProcessInputs then has the input
 * processor handle the step inputs, and the deployment target inputs as well when the context's
 * target type is a step package target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.StepPackages;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public partial class StepPackageStepActionHandler : IVersionedActionHandler
    {
        /// <summary>
        /// Known categories, matched by Id against the package's category strings; filled once in
        /// the static constructor.
        /// </summary>
        static readonly ActionHandlerCategory[] BuildInHandlerCategories;
        readonly IPackageManipulationInstructionCoordinator instructionCoordinator;
        readonly IStepPackageInputProcessor stepPackageInputProcessor;
        readonly DeploymentStepStepPackage stepPackage;

        static StepPackageStepActionHandler()
        {
            BuildInHandlerCategories = new[]
            {
                ActionHandlerCategory.BuiltInStep,
                ActionHandlerCategory.Azure,
                ActionHandlerCategory.Package,
                ActionHandlerCategory.Script,
                ActionHandlerCategory.Terraform,
                ActionHandlerCategory.Atlassian
            };
        }

        public delegate StepPackageStepActionHandler Factory(DeploymentStepStepPackage stepPackage);

        public StepPackageStepActionHandler(
            IPackageManipulationInstructionCoordinator instructionCoordinator,
            IStepPackageInputProcessor stepPackageInputProcessor,
            DeploymentStepStepPackage stepPackage)
        {
            this.instructionCoordinator = instructionCoordinator;
            this.stepPackageInputProcessor = stepPackageInputProcessor;
            this.stepPackage = stepPackage;
        }

        public string Id => stepPackage.Metadata.Id;
        public string Version => stepPackage.Metadata.Version.ToString();
        public string Launcher => stepPackage.Metadata.Launcher;
        public string Name => stepPackage.Metadata.Name;
        public string Description => stepPackage.Metadata.Description;

        public string? Keywords => null;

        public bool Prerelease => stepPackage.Metadata.Prerelease;
        public bool ShowInStepTemplatePickerUI => stepPackage.Metadata.IsAStep;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
        /// <summary>
        /// True only for ServerOrWorkerOrTarget; any other execution location keeps the step off
        /// deployment targets.
        /// </summary>
        public bool CanRunOnDeploymentTarget => stepPackage.ExecutionLocation == ExecutionLocation.ServerOrWorkerOrTarget;
        public string? ReleaseNotesUrl => stepPackage.Metadata.ReleaseNotesUrl;

        /// <summary>
        /// None when the package has no target identifier or its Id is null; otherwise a type built
        /// from that Id with an empty second value.
        /// </summary>
        public DeploymentTargetType DeploymentTargetType => stepPackage.DeploymentTargetIdentifier?.Id == null ? DeploymentTargetType.None : new(stepPackage.DeploymentTargetIdentifier?.Id, string.Empty);
        public StepPackageTargetIdentifier? DeploymentTargetIdentifier => stepPackage.DeploymentTargetIdentifier;

        /// <summary>
        /// Each metadata category string maps to the built-in category whose Id equals it, so a
        /// string equal to Script's Id yields ActionHandlerCategory.Script. The array is rebuilt on
        /// every read.
        /// </summary>
        public ActionHandlerCategory[] Categories => stepPackage.Metadata.Categories.Select(category =>
        {
            foreach (var buildInCategory in BuildInHandlerCategories)
            {
                if(category == buildInCategory.Id)
                    return buildInCategory;
            }
            // An unmatched string becomes a new category, with the string as both of its first two
            // arguments and 999 as the third.
            return new ActionHandlerCategory(category, category, 999);
        }).ToArray();

        public IEnumerable<string>? Features => null;

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            taskLog.Verbose($"Using step package {Id} v{Version}.");

            var commandBuilder = context.CalamariCommand(CalamariFlavours.CalamariStandard, "execute-manifest");

            var stepInputsRaw = context.Variables.GetRaw("Octopus.StepPackages.StepExecutorInputs");
            // The parsed object is kept because Calamari instructions without an inputsPath
            // receive all of it.
            var stepInputsJObject = JObject.Parse(stepInputsRaw);
            var inputs = new StepPackageInputs(stepInputsJObject);
            var actionId = context.Variables.GetRaw(Octopus.Variables.Special.SpecialVariables.Action.Id);

            // The coordinator gets the action Id, the parsed inputs and the command's package
            // information retriever.
            var instructionList = instructionCoordinator.Generate(Id, Version, new(actionId, inputs, commandBuilder.GetPackageInformationRetriever()));

            // Copied into a list so the pre-instructions, the Execute instruction and the
            // post-instructions can be appended after the coordinator's instructions.
            var instructions = instructionList.ToList();

            // The context parameter here is only a label for error messages, and it hides the
            // method's context argument inside this function. Only instructions whose launcher is
            // exactly "calamari" are converted; any other instruction is skipped.
            void ProcessInstructions(string context, IEnumerable<Octopus.Core.StepPackages.Instruction> stepInstructions)
            {
                foreach (var instruction in stepInstructions)
                {

                    if (instruction.Launcher == "calamari")
                    {
                        // A calamari instruction without a command aborts the whole GetCommand
                        // with an exception naming the label, package Id and version.
                        if (instruction.Data.GetValue("command") is not { } command)
                        {
                            throw new Exception(
                                $"{context} for {Id}@{Version} package is missing the required 'command' attribute for Calamari launcher.");
                        }

                        var commandValue = command.Value<string>();

                        // With inputsPath, only the token at that path in the inputs is passed,
                        // and the as cast gives null if that token is not an object. Without
                        // inputsPath, the full parsed step inputs are passed.
                        var additionalInboundVariables = instruction.Data.GetValue("inputsPath") is { } inputsPath
                            ? inputs.GetTokenAt(inputsPath.Value<string>()!) as JObject
                            : stepInputsJObject;

                        instructions.Add(new JObjectCalamari(commandValue!, additionalInboundVariables));
                    }
                }
            }

            // Only deployment step metadata carries pre- and post-instructions; other metadata
            // gets just the Execute instruction.
            if (stepPackage.Metadata is DeploymentStepMetadata deploymentStep)
            {
                ProcessInstructions("PreInstruction", deploymentStep.PreInstructions);
                // Created with the name of the same variable parsed above,
                // Octopus.StepPackages.StepExecutorInputs.
                instructions.Add(InstructionFactory.Create(this, StepPackageCommand.Execute, context.Variables, "Octopus.StepPackages.StepExecutorInputs"));
                ProcessInstructions("PostInstruction", deploymentStep.PostInstructions);
            }
            else
            {
                instructions.Add(InstructionFactory.Create(this, StepPackageCommand.Execute, context.Variables, "Octopus.StepPackages.StepExecutorInputs"));
            }

            // Tools are collected from every instruction first and then de-duplicated once, after
            // the loop.
            var tools = new List<PlatformAwareDeploymentTool>();
            using var instructionBuilder = new InstructionBuilder();
            foreach (var instruction in instructions)
            {
                tools.AddRange(instruction.ToolsToInstall());
                // Instructions enter the manifest in list order: the coordinator's output, then
                // the pre-instructions, Execute, and the post-instructions.
                instructionBuilder.WithInstruction(instruction.Launcher, instruction);
            }

            var manifest = instructionBuilder.BuildManifest();

            commandBuilder.WithVariable("Octopus.Steps.Manifest", manifest, true);

            foreach (var tool in tools.EnumerateWithNoDuplicates())
            {
                commandBuilder.WithTool(tool);
            }

            // The deployment target type comes from the context, not from this handler's
            // DeploymentTargetType property.
            ProcessInputs(Id, context.DeploymentTargetType, Version,commandBuilder.GetTargetManifestBuilder(), commandBuilder.GetPackageInformationRetriever(), taskLog);

            return commandBuilder;
        }

        private void ProcessInputs(string id, DeploymentTargetType deploymentTargetType, string version, ITargetManifestBuilder builder,
            IPackageInformationRetriever packageInformationRetriever,
            ILog log)
        {
            // If we are running on a deployment target, also process the deployment target settings, that links
            // encrypted keys to an octopus variable.
            if (deploymentTargetType is not null && deploymentTargetType.IsStepPackageDeploymentTarget())
            {
                // Target inputs are processed with the target type's Id and a version read from
                // the Octopus.StepPackages.DeploymentTargetVersion variable, not with this step's
                // Id and Version.
                var deploymentTargetVersion = builder.Variables.GetRaw("Octopus.StepPackages.DeploymentTargetVersion");
                stepPackageInputProcessor.ProcessDeploymentTargetSensitiveValueInInputs(deploymentTargetType.Id,
                    deploymentTargetVersion,
                    builder.Variables,
                    builder.WithVariable,
                    log);
            }

            // Step inputs are always processed, after any target inputs, using this step's Id and
            // Version and the package information retriever.
            stepPackageInputProcessor.ProcessStepInputs(id,
                version,
                builder.Variables,
                builder.WithVariable,
                packageInformationRetriever,
                log);

        }

        /// <summary>
        /// A minimal CalamariInstruction holding a command name and a JObject of inputs, used for
        /// the pre- and post-instructions.
        /// </summary>
        class JObjectCalamari(string command, JObject inputs) : CalamariInstruction<JObject>(command, inputs);
    }
}
