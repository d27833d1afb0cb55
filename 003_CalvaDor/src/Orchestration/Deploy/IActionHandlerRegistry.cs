/*
 * Creates server, worker or resume action handlers for a planned action.
 */
using Octopus.Core.Model.Projects;

namespace CalvaDor.Orchestration.Deploy
{
    public interface IActionHandlerRegistry
    {
        IServerActionHandler CreateServerAction(PlannedAction action);
        IWorkerActionHandler CreateWorkerAction(PlannedAction action);
        IServerResumeActionHandler CreateResumeHandler(PlannedAction action);
    }
}
