/*
 * Defines the user-facing action that creates a Docker network and binds its type to
 * DockerNetworkActionHandler. Server-side placement is left unset.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Docker
{
    public class DockerNetworkActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Docker.ActionTypeNameForNetwork;
        
        /// <summary>
        /// Machines are always required because the handler rejects a null or in-process machine.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.Required;
        }

        public Type ActionHandlerType => typeof(DockerNetworkActionHandler);

        public bool OverrideMachineForChildActions => false; //This action has no child actions
        
        public string Name => "Create a Docker Network";
        
        public string Description => "Create a Docker Network for use by Docker Containers.";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
