/*
 * An action command that does nothing. Execute ignores the task log and cancellation token and
 * returns a successful result. Accept passes the command to the visitor's overload for its type.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public class NoOpActionCommand : INoOpActionCommand
    {
        public NoOpActionCommand()
        {
        }

        public void Accept(IActionCommandVisitor visitor)
        {
            visitor.Visit(this);
        }

        public async Task<IActionHandlerResult> Execute(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Awaiting an already completed task keeps the method async without any real wait.
            await Task.CompletedTask;
            return ActionHandlerResult.FromSuccess();
        }
    }
}
