/*
 * Describes the user-facing manual intervention step, taking its action type from
 * SpecialVariables.Action.Manual.ActionTypeName and running it with ManualActionHandler. It is
 * listed as built-in, other and featured, has no keywords or features, and overrides the machine
 * for child actions.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Manual
{
    public class ManualDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.Manual.ActionTypeName;
        public Type ActionHandlerType => typeof(ManualActionHandler);
        public bool OverrideMachineForChildActions => true;

        public string Name => "Manual Intervention Required";
        public string Description => "Pauses deployment for human intervention, often used for approval workflow.";
        public string Keywords => null;

        public bool IsUserFacing => true;
        public ActionHandlerCategory[] Categories => [ActionHandlerCategory.BuiltInStep, ActionHandlerCategory.Other, ActionHandlerCategory.Featured];
        public IEnumerable<string> Features => null;
        /// <summary>
        /// Returns AtMostOne whatever the planned step or action contains, so every planned
        /// instance of this step gets the same machine selection.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.AtMostOne;
        }
    }
}
