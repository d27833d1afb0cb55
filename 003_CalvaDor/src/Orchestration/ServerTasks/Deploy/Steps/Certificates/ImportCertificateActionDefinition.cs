/*
 * Describes the certificate-import deployment action. It maps the certificate action type to
 * ImportCertificateActionHandler, always selects specific targets, and marks itself as user-facing
 * with no server-side preference.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Certificates
{
    public class ImportCertificateActionDefinition : IDeploymentActionDefinition
    {
        public string Name => "Import Certificate";
        public string Description => "Imports an X.509 Certificate managed by Octopus into the Windows Certificate Store";
        public bool IsUserFacing => true;
        public bool? IsServerSide => null;

        public string ActionType => SpecialVariables.Action.Certificate.ActionTypeName;

        /// <summary>
        /// Neither argument is read, so every step of this type runs against the specific targets
        /// chosen for it.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.SpecificTargets;
        }

        public Type ActionHandlerType => typeof(ImportCertificateActionHandler);
        public bool OverrideMachineForChildActions => false;
    }
}
