/*
 * Routes each output action of an action handler result to every registered orchestrator that
 * declares the action's name, running them one at a time. Name matching ignores case. A failure in
 * any orchestrator is logged and rethrown, which stops the remaining orchestrators and actions.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public class ServiceMessageProcessor : IServiceMessageProcessor
    {
        readonly IServiceMessageOrchestrator[] serviceMessageOrchestrators;

        public ServiceMessageProcessor(IServiceMessageOrchestrator[] serviceMessageOrchestrators)
        {
            this.serviceMessageOrchestrators = serviceMessageOrchestrators;
        }

        public async Task Process(ITaskLog taskLog, IActionHandlerResult result, VariableCollection variables, CancellationToken cancellationToken)
        {
            var actionRecords = result.OutputActions;

            // An empty output list returns without looking up any orchestrator.
            if (actionRecords.None())
                return;

            foreach (var action in actionRecords)
            {
                // Each action is awaited in turn, so actions are handled strictly in the order the
                // result lists them.
                await this.Execute(taskLog, variables, action, cancellationToken);
            }
        }

        private async Task Execute(ITaskLog taskLog, VariableCollection variables, ScriptOutputAction action, CancellationToken cancellationToken)
        {
            // An action name that no orchestrator supports matches nothing and is skipped without
            // any log line.
            var orchestrators = this.GetOrchestratorsByMessageName(action.Name);

            foreach (var orchestrator in orchestrators)
            {
                try
                {
                    taskLog.Verbose($"Executing {action.Name} with {orchestrator.GetType().Name}");

                    await orchestrator.Execute(action, variables, taskLog, cancellationToken);
                }
                catch (Exception ex)
                {
                    // The error log names the failing orchestrator type and the action before the
                    // exception propagates to the caller.
                    taskLog.Error(ex, $"Error running {orchestrator.GetType().Name} for {action.Name}: ");

                    throw;
                }
            }
        }

        private IReadOnlyCollection<IServiceMessageOrchestrator> GetOrchestratorsByMessageName(string messageName)
        {
            // Uses the current culture's case-insensitive comparison. The filtered list keeps
            // registration order, which sets the order the orchestrators run in.
            return this.serviceMessageOrchestrators
                       .Where(o => o.SupportedMessageNames.Any(n => n.Equals(messageName, StringComparison.CurrentCultureIgnoreCase)))
                       .ToList();
        }
    }
}
