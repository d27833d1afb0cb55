/*
 * Registers the Java archive deploy step. It is keyed by the JavaArchive deploy action type name,
 * runs on all matching machines, is shown to users and leaves the server-side choice unset (null).
 * Execution goes to JavaActionHandler, the same handler the Tomcat deploy step uses.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class JavaArchiveActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.JavaArchive.DeployActionTypeName;
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.AllMatchingMachines;
        }

        public Type ActionHandlerType => typeof(JavaActionHandler);
        public bool OverrideMachineForChildActions => false;
        public string Name => "Deploy Java Archive";
        public string Description => "Deploy a Java Archive to one or more deployment targets";
        public bool IsUserFacing => true;
        public bool? IsServerSide => null;
    }
}
