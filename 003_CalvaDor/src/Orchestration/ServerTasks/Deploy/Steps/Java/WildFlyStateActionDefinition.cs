/*
 * Describes the action that enables or disables a deployment in WildFly/EAP. It maps the state
 * action type to WildFlyStateActionHandler, always uses specific targets, and is user-facing with
 * no server-side preference.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class WildFlyStateActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.WildFly.StateActionTypeName;

        /// <summary>
        /// Neither step nor action affects the result; every step of this type targets its specific
        /// machines.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.SpecificTargets;
        }

        public System.Type ActionHandlerType => typeof(WildFlyStateActionHandler);

        public bool OverrideMachineForChildActions => false;

        public string Name => "Enable/Disable deployment in WildFly or EAP";

        public string Description => "Enable or Disable a Deployment in WildFly 10+, or Red Hat JBoss EAP 6+";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
