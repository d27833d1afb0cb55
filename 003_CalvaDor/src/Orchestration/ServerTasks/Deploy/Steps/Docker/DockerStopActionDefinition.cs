/*
 * Describes the docker-stop action, which stops or removes a resource from an earlier deployment.
 * It maps the stop action type to DockerStopActionHandler, selects specific targets, and is
 * user-facing.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Docker
{
    public class DockerStopActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Docker.ActionTypeNameForStop;

        /// <summary>
        /// Neither argument is consulted, so selection is always the step's specific targets.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.SpecificTargets;
        }

        public System.Type ActionHandlerType => typeof(DockerStopActionHandler);

        public bool OverrideMachineForChildActions => false;

        public string Name => "Stop a Docker Resource";

        public string Description => "Stops or Removes a Docker Resource created by a previous deployment.";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
