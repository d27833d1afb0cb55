using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Tentacle.Contracts;

namespace Octopus.Core.Orchestration.Targets.Scripting;

public delegate bool ScriptOutputActionHandler(ScriptOutputAction scriptOutputAction);

/// <summary>
/// Defines a strategy for implementing an output filter
/// </summary>
/// <remarks>
/// Although this interface looks a little odd, it <b>must</b> be IStatefulHandler to avoid issues where information could be lost in the
/// buffer. Therefore, each call to the filter is supported by a call to Finish in the caller at the end to ensure we
/// flush anything in the buffer for full processing.
/// </remarks>
public interface IScriptOutputFilter
{
    /// <summary>
    /// These collections fill up as Write is called; read them only after Finish, or buffered
    /// output may be missing.
    /// </summary>
    List<ServiceMessage> ServiceMessages { get; }
    OutputVariableCollection OutputVariables { get; }
    List<CollectedArtifact> Artifacts { get; }
    List<ScriptOutputAction> Actions { get; }
    string ResultMessage { get; }
    void Write(IEnumerable<ProcessOutput> output);
    void Write(ProcessOutputSource source, string text);
    /// <summary>
    /// Must be called once all output is written so text still buffered is processed.
    /// </summary>
    void Finish();
}
