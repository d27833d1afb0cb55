/*
 * Wraps a RunCustomAction delegate as an action command. Execute awaits the delegate with the
 * given task log and cancellation token and returns its result unchanged. Accept lets a visitor
 * dispatch on this command type.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public class CustomActionCommand : ICustomActionCommand
    {
        private readonly RunCustomAction executeDelegate;

        public CustomActionCommand(RunCustomAction executeDelegate)
        {
            this.executeDelegate = executeDelegate;
        }
        
        public async Task<IActionHandlerResult> Execute(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            return await executeDelegate(taskLog, cancellationToken);
        }

        public void Accept(IActionCommandVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
