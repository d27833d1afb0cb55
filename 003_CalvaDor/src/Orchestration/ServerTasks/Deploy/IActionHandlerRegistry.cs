/*
 * Returns the action handler for a deployment action, given either the action as defined on a
 * project or a planned action.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public interface IActionHandlerRegistry
    {
        IActionHandler GetHandler(DeploymentAction action);
        IActionHandler GetHandler(PlannedAction action);
    }
}
