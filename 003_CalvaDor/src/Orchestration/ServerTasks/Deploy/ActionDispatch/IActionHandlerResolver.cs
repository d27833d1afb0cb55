/*
 * Finds the IActionHandler for an action through two overloads, one keyed by an ActionCommand and
 * the other by a PlannedAction.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public interface IActionHandlerResolver
    {
        Task<IActionHandler> Resolve(ActionCommand command, CancellationToken cancellationToken);
        Task<IActionHandler> Resolve(PlannedAction plannedAction, CancellationToken cancellationToken);
    }
}
