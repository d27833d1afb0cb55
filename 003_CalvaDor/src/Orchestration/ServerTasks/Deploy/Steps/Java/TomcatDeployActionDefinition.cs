/*
 * Registers the Tomcat Manager deploy step. It is keyed by the Tomcat deploy action type name,
 * runs on all matching machines, is shown to users and leaves the server-side choice unset. It
 * reuses JavaActionHandler, the same handler as the Java archive step.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class TomcatDeployActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Tomcat.DeployActionTypeName;
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.AllMatchingMachines;
        }

        public Type ActionHandlerType => typeof(JavaActionHandler);
        public bool OverrideMachineForChildActions => false;
        public string Name => "Deploy to Tomcat via Manager";
        public string Description => "Deploy a Java application to Tomcat via the Tomcat Manager";
        public bool IsUserFacing => true;
        public bool? IsServerSide => null;
    }
}
