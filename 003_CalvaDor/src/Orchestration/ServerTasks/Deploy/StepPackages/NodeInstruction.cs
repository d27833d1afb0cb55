using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.DeploymentTarget;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    /// <summary>
    /// Instruction that runs a step package on Node. It requires the node runtime, a bootstrapper
    /// and the step package itself.
    /// </summary>
    public class NodeInstruction : Instruction
    {
        private readonly PlatformAwareDeploymentTool stepTool;
        private readonly PlatformAwareDeploymentTool bootstrapperTool;

        public NodeInstruction(
            string stepId,
            string version,
            StepPackageCommand command,
            IImmutableVariableDictionary variables,
            string inputsVariableName) : base(new NodeDeploymentTool())
        {
            // The inputs variable must exist when the instruction is built, so a missing key fails
            // planning instead of execution. Only its presence is checked; the value is not
            // stored.
            var inputs = variables.GetRaw(inputsVariableName);
            if (inputs == null)
            {
                var actionName = variables.Get(SpecialVariables.Action.Name, "unknown");
                throw new InvalidOperationException($"Could not locate step executor inputs for action '{actionName}'. A key of '{inputsVariableName}' must be present within the DeploymentAction Properties collection.");
            }

            stepTool = new StepPackageDeploymentTool(stepId, version);
            bootstrapperTool = new NodeBootstrapperDeploymentTool();

            this.BootstrapperInvocationCommand = command;
            this.InputsVariable = inputsVariableName;
            // The same fixed variable name is used for every step.
            this.DeploymentTargetInputsVariable = "Octopus.StepPackages.DeploymentTargetInputs";
        }

        public string InputsVariable { get; }
        public string DeploymentTargetInputsVariable { get; }
        
        public override IEnumerable<PlatformAwareDeploymentTool> ToolsToInstall()
        {
            // The order is launcher, bootstrapper, then step. Duplicates across instructions are
            // removed later by EnumerateWithNoDuplicates.
            return [ LauncherTool, bootstrapperTool, stepTool ];
        }

        /// <summary>
        /// Gets the path to the Javascript V8 engine the step should run with (node/node.exe).
        /// </summary>
        public string NodePathVariable => LauncherTool.ToolPathVariableToSet;

        /// <summary>
        /// Gets the path to the package containing the step's dependencies.
        /// </summary>
        public string BootstrapperPathVariable => bootstrapperTool.ToolPathVariableToSet;

        /// <summary>
        /// Gets the command to run the step's boostrapper.
        /// </summary>
        public StepPackageCommand BootstrapperInvocationCommand { get; }
        
        /// <summary>
        /// Gets the path to the step package.
        ///
        /// This is the package that contains the actual step code - an output variable equal to this value will also be set
        /// that equals a unique package ID for the step within the step yaml.
        /// </summary>
        public string TargetPathVariable => stepTool.ToolPathVariableToSet;
        
        /// <summary>
        /// Gets the variable name containing a unique string that can be used to look up a TargetContext on the execution agent.
        ///
        /// Some env variables are used for discovery and need to be masked - and we don't want these being cleaned up.
        /// </summary>
        public string TargetDiscoveryContextVariable => "Octopus.TargetDiscovery.Context";
    }
}
