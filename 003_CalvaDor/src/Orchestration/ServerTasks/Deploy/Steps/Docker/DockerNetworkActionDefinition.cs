/*
 * Describes the docker-network action. It maps the network action type to
 * DockerNetworkActionHandler, runs on specific targets, and is shown to users with no server-side
 * preference.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Docker
{
    public class DockerNetworkActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Docker.ActionTypeNameForNetwork;

        /// <summary>
        /// The step and action arguments are unused, so selection is always the step's specific
        /// targets.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.SpecificTargets;
        }

        public System.Type ActionHandlerType => typeof(DockerNetworkActionHandler);

        public bool OverrideMachineForChildActions => false;

        public string Name => "Create a Docker Network";

        public string Description => "Create a Docker Network for use by Docker Containers.";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
