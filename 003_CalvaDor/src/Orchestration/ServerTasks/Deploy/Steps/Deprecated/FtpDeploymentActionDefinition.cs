/*
 * Definition for the superseded FTP action type, marked obsolete and hidden from users. It keeps a
 * tenanted machine selection and its action type name, but it has no runnable handler.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Deprecated
{
    [Obsolete("The FtpDeploymentAction has been superceded.")]
    public class FtpDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Ftp.ActionTypeName;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.InTenantedStep;
        }

        /// <summary>
        /// Resolving the handler type throws NotImplementedException. A process that still holds
        /// this action fails when its handler is looked up, and the message asks for the action to
        /// be removed.
        /// </summary>
        public Type ActionHandlerType => throw new NotImplementedException(
            "Please remove deprecated FTP action in this project's deployment process");

        public bool OverrideMachineForChildActions => false;

        public string Name => "The FtpDeploymentAction has been superceded.";

        public string Description => "The FtpDeploymentAction has been superceded.";

        public bool IsUserFacing => false;

        public bool? IsServerSide => null;
    }
}
