/*
 * Defines the user-facing action that stops or removes a Docker resource and binds its type to
 * DockerStopActionHandler. Server-side placement is left unset.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Docker
{
    public class DockerStopActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Docker.ActionTypeNameForStop;
        
        /// <summary>
        /// Machines are always required because the handler rejects a null or in-process machine.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.Required;
        }

        public Type ActionHandlerType => typeof(DockerStopActionHandler);

        public bool OverrideMachineForChildActions => false; //This action has no child actions
        
        public string Name => "Stop a Docker Resource";
        
        public string Description => "Stops or Removes a Docker Resource created by a previous deployment.";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
