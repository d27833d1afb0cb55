using System;
using System.Collections.Generic;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Email
{
    /// <summary>
    /// Registers the email step as a built-in, user-facing step whose handler is
    /// EmailActionHandler, run once unless the step has target roles.
    /// </summary>
    public class EmailDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Email.ActionTypeName;
        public Type ActionHandlerType => typeof(EmailActionHandler);
        public bool OverrideMachineForChildActions => true;
        public string Name => "Send an Email";
        public string Description => "Sends an email using a configured SMTP server.";
        public string Keywords => null;
        public bool IsUserFacing => true;
        public ActionHandlerCategory[] Categories => new[]
                                                     {
                                                         ActionHandlerCategory.BuiltInStep,
                                                         ActionHandlerCategory.Other
                                                     };
        public IEnumerable<string> Features => null;
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            // With target roles one email is sent per target in them; without, a single one.
            return step.HasTargetRoles ? MachineSelection.AllInTargetRoles : MachineSelection.None;
        }
    }
}
