/*
 * Turns a visited action command into a deferred execution and runs it later. A caller has the
 * command accept this visitor, whose matching Visit overload stores a delegate in one shared
 * field, and then calls ExecuteCommand with a cancellation token to run that delegate. Calamari
 * and raw shell builders are handed to the injected executors. Script, custom and no-op commands
 * run themselves against the task log.
 */
#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch
{
    public class ActionCommandExecutorVisitor : IActionCommandVisitor
    {
        readonly ITaskLog taskLog;
        readonly ICalamariCommandExecutor calamariCommandExecutor;
        readonly IRawShellCommandExecutor rawShellCommandExecutor;
        
        /// <summary>
        /// Set by whichever Visit ran last, so a second Visit replaces the first. It stays null
        /// until any Visit runs.
        /// </summary>
        Func<CancellationToken, Task<IActionHandlerResult>>? execute;
        
        public ActionCommandExecutorVisitor(ITaskLog taskLog, 
            ICalamariCommandExecutor calamariCommandExecutor, 
            IRawShellCommandExecutor rawShellCommandExecutor
            )
        {
            this.taskLog = taskLog;
            this.calamariCommandExecutor = calamariCommandExecutor;
            this.rawShellCommandExecutor = rawShellCommandExecutor;
        }

        public void Visit(ICalamariCommandBuilder builder) => execute = (cancellationToken) => calamariCommandExecutor.Execute(builder, cancellationToken);

        public void Visit(IRawShellCommandBuilder builder) => execute = (cancellationToken) => rawShellCommandExecutor.Execute(builder, cancellationToken);

        public void Visit(IScriptCommandBuilder builder) => execute = (cancellationToken) => builder.Execute(taskLog, cancellationToken);

        public void Visit(ICustomActionCommand customActionCommand) => execute = (cancellationToken) => customActionCommand.Execute(taskLog, cancellationToken);

        public void Visit(INoOpActionCommand noOpActionCommand) => execute = (cancellationToken) => noOpActionCommand.Execute(taskLog, cancellationToken);

        /// <summary>
        /// Requires a prior Visit. With no delegate stored it throws InvalidOperationException
        /// instead of running; otherwise it awaits the stored delegate with this token.
        /// </summary>
        public async Task<IActionHandlerResult?> ExecuteCommand(CancellationToken cancellationToken) =>
            execute == null ? throw new InvalidOperationException("This should not happen! The Execute method should have been set by the Visit method.") : await execute(cancellationToken);
    }
}
