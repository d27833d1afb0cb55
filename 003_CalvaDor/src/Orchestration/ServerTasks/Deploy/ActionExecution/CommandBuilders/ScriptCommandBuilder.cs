/*
 * Collects one or more scripts, plus isolation and raw settings, through chained calls that each
 * return the same builder, then runs them in one call to the injected executor. Execute can be
 * called directly or reached through Accept. Accept sends the builder to the visitor's script
 * overload, and the visitor later calls Execute with its task log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public class ScriptCommandBuilder : IScriptCommandBuilder, IActionHandlerCommand
    {
        readonly IExecutor executor;
        readonly ScriptOutputActionHandler scriptOutputActionHandler;
        readonly ScriptCollection scripts = new();
        /// <summary>
        /// Defaults when the With methods are not called: no isolation, no mutex timeout (null is
        /// passed on), and not raw.
        /// </summary>
        ExecutionIsolation isolationLevel = ExecutionIsolation.None;
        TimeSpan? isolationMutexTimeout;
        bool isRaw;

        public ScriptCommandBuilder(IExecutor executor, ScriptOutputActionHandler scriptOutputActionHandler)
        {
            this.executor = executor;
            this.scriptOutputActionHandler = scriptOutputActionHandler;
        }

        public IScriptCommandBuilder WithScript(ScriptSyntax syntax, string body)
        {
            scripts.Add(syntax, body);
            return this;
        }

        public IScriptCommandBuilder WithIsolation(ExecutionIsolation isolationLevel)
        {
            this.isolationLevel = isolationLevel;
            return this;
        }

        public IScriptCommandBuilder WithIsolationTimeout(TimeSpan mutexTimeout)
        {
            isolationMutexTimeout = mutexTimeout;
            return this;
        }

        public IScriptCommandBuilder AsRaw()
        {
            isRaw = true;
            return this;
        }
        /// <summary>
        /// Passes every collected script with an empty list of extra script files, along with the
        /// stored flags and the output handler given at construction.
        /// </summary>
        public async Task<IActionHandlerResult> Execute(ITaskLog taskLog, CancellationToken cancellationToken) =>
            await executor.ExecuteRawScript(scripts, Array.Empty<ScriptFile>(), isRaw, taskLog, cancellationToken, scriptOutputActionHandler, isolationMutexTimeout, isolationLevel, null);

        public void Accept(IActionCommandVisitor visitor) => visitor.Visit(this);
    }
}
