/*
 * Implements IScriptCommandBuilder so that every building method and Execute throw
 * NotImplementedException. Accept is the one member that works: it hands this instance to the
 * visitor's overload for its type. A visitor can therefore recognise this builder even though
 * nothing on it can be built or run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using Octopus.Variables;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders
{
    public class ExceptionThrowingScriptCommandBuilder : IScriptCommandBuilder
    {
        public IScriptCommandBuilder WithScript(ScriptSyntax syntax, string body)
        {
            throw new NotImplementedException();
        }

        public IScriptCommandBuilder WithIsolation(ExecutionIsolation executionIsolation)
        {
            throw new NotImplementedException();
        }

        public IScriptCommandBuilder WithIsolationTimeout(TimeSpan mutexTimeout)
        {
            throw new NotImplementedException();
        }

        public IScriptCommandBuilder AsRaw()
        {
            throw new NotImplementedException();
        }

        public Task<IActionHandlerResult> Execute(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The only member that does not throw; visitors can still route on this type.
        /// </summary>
        public void Accept(IActionCommandVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
