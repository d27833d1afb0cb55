/*
 * Registers the Java keystore certificate step. It is keyed by the JavaKeystore certificate action
 * type name, runs on all matching machines, is shown to users and leaves the server-side choice
 * unset. Execution goes to JavaKeystoreActionHandler.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class JavaKeystoreActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.JavaKeystore.CertificateActionTypeName;
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.AllMatchingMachines;
        }

        public Type ActionHandlerType => typeof(JavaKeystoreActionHandler);
        public bool OverrideMachineForChildActions => false;
        public string Name => "Deploy a keystore to the filesystem";
        public string Description => "Deploy a Java keystore to target filesystem";
        public bool IsUserFacing => true;
        public bool? IsServerSide => null;
    }
}
