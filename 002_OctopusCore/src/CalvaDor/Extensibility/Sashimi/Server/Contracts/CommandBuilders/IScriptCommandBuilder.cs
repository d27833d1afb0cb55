using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// Collects a plain script (one body for each syntax), its isolation and mutex timeout, and runs
/// it itself.
/// </summary>
public interface IScriptCommandBuilder : IActionHandlerCommand
{
    IScriptCommandBuilder WithScript(ScriptSyntax syntax, string body);

    IScriptCommandBuilder WithIsolation(ExecutionIsolation executionIsolation);

    IScriptCommandBuilder WithIsolationTimeout(TimeSpan mutexTimeout);

    /// <summary>
    /// Runs the script as it is given.
    /// </summary>
    IScriptCommandBuilder AsRaw();

    Task<IActionHandlerResult> Execute(ITaskLog taskLog, CancellationToken cancellationToken);
}
