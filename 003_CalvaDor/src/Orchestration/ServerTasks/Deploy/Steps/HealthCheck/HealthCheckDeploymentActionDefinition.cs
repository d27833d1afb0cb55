/*
 * Registers the built-in, user-facing Health Check step, tying its action type name to
 * HealthCheckActionHandler and listing it under the built-in and other categories.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck
{
    public class HealthCheckDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => SpecialVariables.Action.HealthCheck.ActionTypeName;

        public Type ActionHandlerType => typeof(HealthCheckActionHandler);

        public bool OverrideMachineForChildActions => false;

        public string Name => "Health Check";

        public string? Description => "Perform a health check and take action based on the result.";

        public string? Keywords => null;

        public bool IsUserFacing => true;

        /// <summary>
        /// A new array is created on every access.
        /// </summary>
        public ActionHandlerCategory[] Categories => new[] { ActionHandlerCategory.BuiltInStep, ActionHandlerCategory.Other };

        public IEnumerable<string>? Features => null;

        /// <summary>
        /// Returns MachineSelection.None whatever step or action is passed in, so this definition
        /// selects no machines of its own.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.None;
        }
    }
}
