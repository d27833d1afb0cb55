using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using Octopus.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// Built scripts to run as they are (one body for each syntax), the output variables the run
/// reports, the mutex timeout and the Kubernetes script pod service account, if any. The scripts and
/// variables are copied when it is made; it is stored as JSON with the execution that runs it.
/// </summary>
[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class RawShellCommand
{
    public RawShellCommand(
        IReadOnlyDictionary<ScriptSyntax, string> scripts,
        IEnumerable<OutputVariable> outputVariables,
        TimeSpan? isolationMutexTimeout,
        string? kubernetesScriptPodServiceAccountName)
    {
        Scripts = new Dictionary<ScriptSyntax, string>(scripts);
        OutputVariables = outputVariables.ToList();
        IsolationMutexTimeout = isolationMutexTimeout;
        KubernetesScriptPodServiceAccountName = kubernetesScriptPodServiceAccountName;
    }

    public Dictionary<ScriptSyntax, string> Scripts { get; }

    public List<OutputVariable> OutputVariables { get; }

    public TimeSpan? IsolationMutexTimeout { get; }

    public string? KubernetesScriptPodServiceAccountName { get; }
}
