/*
 * Defines the user-facing Send an Email action handled by EmailActionHandler. It selects no target
 * machines and leaves server-side placement unset.
 */
using System;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy.Email
{
    public class EmailDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Email.ActionTypeName;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.None;
        }

        public Type ActionHandlerType => typeof(EmailActionHandler);

        /// <summary>
        /// Returns true, unlike every other action definition alongside it, all of which return
        /// false.
        /// </summary>
        public bool OverrideMachineForChildActions => true;

        public string Name => "Send an Email";

        public string Description => "Sends an email using a configured SMTP server.";

        public bool IsUserFacing => true;

        public bool? IsServerSide => null;
    }
}
