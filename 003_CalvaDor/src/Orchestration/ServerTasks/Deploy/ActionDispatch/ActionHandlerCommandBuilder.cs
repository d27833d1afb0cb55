/*
 * Delegate that makes an IActionHandlerCommand from an IActionHandlerContext, so building the
 * command waits until a context exists.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public delegate IActionHandlerCommand ActionHandlerCommandBuilder(IActionHandlerContext actionHandlerContext);
}
