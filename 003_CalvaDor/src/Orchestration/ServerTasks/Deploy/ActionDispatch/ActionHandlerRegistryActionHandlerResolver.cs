/*
 * Resolves the handler for an action by looking up its action type and version in the injected
 * handler registry. The ActionCommand overload only forwards the command's planned action.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public class ActionHandlerRegistryActionHandlerResolver : IActionHandlerResolver
    {
        readonly IActionHandlerRegistry actionHandlerRegistry;

        public ActionHandlerRegistryActionHandlerResolver(IActionHandlerRegistry actionHandlerRegistry) => this.actionHandlerRegistry = actionHandlerRegistry;

        public async Task<IActionHandler> Resolve(ActionCommand command, CancellationToken cancellationToken) => await Resolve(command.Action, cancellationToken);

        public async Task<IActionHandler> Resolve(PlannedAction plannedAction, CancellationToken cancellationToken)
        {
            // The registry lookup is synchronous. This await completes at once and keeps the
            // method's asynchronous signature.
            await Task.CompletedTask;
            return actionHandlerRegistry.GetHandler(plannedAction.ActionType, plannedAction.Version);
        }
    }
}
