/*
 * Creates server, target or resume action handlers from a planned action, with one method for each
 * handler kind.
 */
using Octopus.Core.ExecutionsV2.Planning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IActionHandlerFactory
{
    IServerActionHandler CreateServerAction(PlannedAction action);
    ITargetActionHandler CreateTargetAction(PlannedAction action);
    IServerResumeActionHandler CreateResumeHandler(PlannedAction action);
}
