using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// Collects scripts to run as they are, one body for each syntax, with the output variables the
/// run reports, an optional mutex timeout and an optional Kubernetes script pod service account.
/// </summary>
public interface IRawShellCommandBuilder : IActionHandlerCommand
{
    IRawShellCommandBuilder WithScript(ScriptSyntax syntax, string body);

    IRawShellCommandBuilder WithIsolationTimeout(TimeSpan mutexTimeout);

    IRawShellCommandBuilder WithOutputVariable(OutputVariable outputVariable);

    IRawShellCommandBuilder WithKubernetesScriptPodServiceAccountName(string serviceAccountName);

    RawShellCommand Build();
}
