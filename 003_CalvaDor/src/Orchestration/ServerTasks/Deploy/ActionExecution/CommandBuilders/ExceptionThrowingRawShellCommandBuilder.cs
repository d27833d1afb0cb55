/*
 * Raw shell command builder whose configuration methods and Execute throw NotImplementedException.
 * Only Accept does work, handing the builder to the visitor's raw shell overload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;

public class ExceptionThrowingRawShellCommandBuilder : IRawShellCommandBuilder
{
    /// <summary>
    /// Every fluent method throws before returning, so no call chain can be built on this type.
    /// </summary>
    public IRawShellCommandBuilder WithScript(ScriptSyntax syntax, string body)
    {
        throw new NotImplementedException();
    }

    public IRawShellCommandBuilder WithIsolationTimeout(TimeSpan mutexTimeout)
    {
        throw new NotImplementedException();
    }

    public IRawShellCommandBuilder WithOutputVariable(OutputVariable outputVariable)
    {
        throw new NotImplementedException();
    }

    public IRawShellCommandBuilder WithKubernetesScriptPodServiceAccountName(string? serviceAccountName)
    {
        throw new NotImplementedException();
    }

    public Task<IActionHandlerResult> Execute(ITaskLog taskLog, CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public void Accept(IActionCommandVisitor visitor)
    {
        // Dispatches to the IRawShellCommandBuilder overload. With CalamariCommandBuilderVisitor
        // that overload throws NotSupportedException, so this builder cannot yield a Calamari
        // command.
        visitor.Visit(this);
    }
}
