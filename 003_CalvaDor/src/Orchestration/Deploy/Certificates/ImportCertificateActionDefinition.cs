/*
 * Defines the user-facing certificate import action, binds it to ImportCertificateActionHandler,
 * and leaves server-side placement unset.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Certificates
{
    public class ImportCertificateActionDefinition : IDeploymentActionDefinition
    {
        public string Name => "Import Certificate";

        public string Description => "Imports an X.509 Certificate managed by Octopus into the Windows Certificate Store";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;

        public string ActionType => SpecialVariables.Action.Certificate.ActionTypeName;

        /// <summary>
        /// Machines are always required, whatever the step's roles, because the handler works on
        /// one target machine per call.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.Required;
        }

        public Type ActionHandlerType => typeof(ImportCertificateActionHandler);

        public bool OverrideMachineForChildActions => false;
    }
}
