/*
 * Keeps the superseded FTP step type resolvable. It is hidden from users and maps to the same
 * DeprecatedActionHandler as the old Azure step, so any run of it fails.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Extensions.Server.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Deprecated
{
    [Obsolete("The FtpDeploymentAction has been superceded.")]
    public class FtpDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Ftp.ActionTypeName;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            // Returns None for every step, whether or not the step has target roles.
            return MachineSelection.None;
        }

        public Type ActionHandlerType => typeof(DeprecatedActionHandler);

        public bool OverrideMachineForChildActions => false;

        public string Name => "The FtpDeploymentAction has been superceded.";

        public string Description => "The FtpDeploymentAction has been superceded.";

        public bool IsUserFacing => false;

        public bool? IsServerSide => null;
    }
}
