/*
 * Describes the docker-run action. It maps the run action type to DockerRunActionHandler, always
 * selects specific targets, and is user-facing with no server-side preference.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Docker
{
    public class DockerRunActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Docker.ActionTypeNameForRun;

        /// <summary>
        /// Both arguments are ignored, so every step of this type runs on the specific targets it
        /// was given.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.SpecificTargets;
        }

        public System.Type ActionHandlerType => typeof(DockerRunActionHandler);

        public bool OverrideMachineForChildActions => false;

        public string Name => "Run a Docker Container";

        public string Description => "Run a Docker Container sourced from a Container Registry.";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
