/*
 * Definition for the superseded Azure action type, marked obsolete and not user-facing. It still
 * reports tenanted machine selection, but it offers no handler that can run.
 */
using System;
using Octopus.Core.Model;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Deprecated
{
    [Obsolete("The AzureAction has been superceded.")]
    public class AzureActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Azure.ActionTypeNameForDeprecatedAzureStep;

        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.InTenantedStep;
        }

        /// <summary>
        /// Reading this property throws NotImplementedException. Any code that resolves the handler
        /// for this action therefore fails, with a message asking for the action to be removed from
        /// the deployment process.
        /// </summary>
        public Type ActionHandlerType => throw new NotImplementedException(
            "Please remove deprecated Azure action in this project's deployment process");

        public bool OverrideMachineForChildActions => false;

        public string Name => "The AzureAction has been superceded.";

        public string Description => "The AzureAction has been superceded.";

        public bool IsUserFacing => false;

        public bool? IsServerSide => null;
    }
}
