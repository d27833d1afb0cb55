/*
 * Registers the Tomcat certificate step. It is keyed by the TomcatDeployCertificate action type
 * name, runs on all matching machines, is shown to users and leaves the server-side choice unset.
 * Execution goes to TomcatDeployCertificateActionHandler.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Java
{
    public class TomcatDeployCertificateActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName;
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.AllMatchingMachines;
        }

        public Type ActionHandlerType => typeof(TomcatDeployCertificateActionHandler);
        public bool OverrideMachineForChildActions => false;
        public string Name => "Deploy a certificate to Tomcat";
        public string Description => "Deploy a certificate to Tomcat 7+";
        public bool IsUserFacing => true;
        public bool? IsServerSide => null;
    }
}
