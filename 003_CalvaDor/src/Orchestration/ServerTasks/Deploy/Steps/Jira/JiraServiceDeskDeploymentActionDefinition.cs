/*
 * Describes the user-facing Jira Service Desk change request step: its action type string, the
 * handler that runs it, its display text and the three categories it is listed under. It has no
 * keywords or features and overrides the machine for child actions.
 */
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Jira
{
    public class JiraServiceDeskDeploymentActionDefinition : IDeploymentActionDefinition
    {
        public string ActionType => "Octopus.JiraIntegration.ServiceDeskAction";
        public Type ActionHandlerType => typeof(JiraServiceDeskActionHandler);
        public bool OverrideMachineForChildActions => true;

        public string Name => "Jira Service Desk Change Request";
        public string Description => "Initiate a Change Request in Jira Service Desk";
        public string Keywords => null;

        public bool IsUserFacing => true;
        public ActionHandlerCategory[] Categories => [
            ActionHandlerCategory.BuiltInStep,
            ActionHandlerCategory.Atlassian,
            ActionHandlerCategory.Other];
        public IEnumerable<string> Features => null;
        /// <summary>
        /// The planned step and action are ignored; every instance of this step gets AtMostOne.
        /// </summary>
        public MachineSelection GetMachineSelection(PlannedStep step, PlannedAction action)
        {
            return MachineSelection.AtMostOne;
        }
    }
}
