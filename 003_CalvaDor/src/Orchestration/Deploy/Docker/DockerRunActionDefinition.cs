/*
 * Defines the user-facing action that runs a Docker container and binds its type to
 * DockerRunActionHandler. Server-side placement is left unset.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Docker
{
    public class DockerRunActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Docker.ActionTypeNameForRun;
        
        /// <summary>
        /// Machines are always required because the handler rejects a null or in-process machine.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.Required;
        }

        public Type ActionHandlerType => typeof(DockerRunActionHandler);

        public bool OverrideMachineForChildActions => false; //This action has no child actions
        
        public string Name => "Run a Docker Container";
        
        public string Description => "Run a Docker Container sourced from a Container Registry.";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
