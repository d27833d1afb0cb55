/*
 * Describes the WildFly/EAP deploy action. The deploy action type is mapped to the general
 * JavaActionHandler, selection is always specific targets, and the action is user-facing with no
 * server-side preference.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class WildFlyDeployActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.WildFly.DeployActionTypeName;

        /// <summary>
        /// The arguments are ignored, so the action runs on the step's specific targets.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.SpecificTargets;
        }

        public System.Type ActionHandlerType => typeof(JavaActionHandler);

        public bool OverrideMachineForChildActions => false;

        public string Name => "Deploy to WildFly or EAP";

        public string Description => "Deploy a Java application to WildFly 10+, or Red Hat JBoss EAP 6+";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
