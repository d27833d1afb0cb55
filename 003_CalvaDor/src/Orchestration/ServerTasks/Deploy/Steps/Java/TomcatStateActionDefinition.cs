/*
 * Registers the Tomcat start/stop step. It is keyed by the Tomcat state action type name, runs on
 * all matching machines, is shown to users and leaves the server-side choice unset. Execution goes
 * to TomcatStateActionHandler.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class TomcatStateActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Tomcat.StateActionTypeName;
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.AllMatchingMachines;
        }

        public Type ActionHandlerType => typeof(TomcatStateActionHandler);
        public bool OverrideMachineForChildActions => false;
        public string Name => "Start/Stop App in Tomcat";
        public string Description => "Start or Stop an Deployment in Tomcat via the Tomcat Manager";
        public bool IsUserFacing => true;
        public bool? IsServerSide => null;
    }
}
