/*
 * Builds a raw script command fluently. WithScript adds a script body under its syntax to one
 * shared ScriptCollection and returns the same builder for chaining. Execute then hands the whole
 * collection to the executor in a single call.
 */
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public class RawScriptCommandBuilder : IRawScriptCommandBuilder
    {
        readonly IExecutor executor;
        readonly ScriptCollection scripts = new ScriptCollection();

        public RawScriptCommandBuilder(IExecutor executor)
        {
            this.executor = executor;
        }

        public IRawScriptCommandBuilder WithScript(ScriptSyntax syntax, string body)
        {
            scripts.Add(syntax, body);
            return this;
        }

        /// <summary>
        /// Nothing runs before this call, and the executor receives every script added so far.
        /// </summary>
        public IActionHandlerResult Execute()
        {
            return executor.ExecuteRawScript(scripts);
        }
    }
}
