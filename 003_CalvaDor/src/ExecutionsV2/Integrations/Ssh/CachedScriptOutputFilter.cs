/*
 * Buffers script output lines so a caller can drain them in batches, while passing every line to
 * an inner ScriptOutputFilter. The properties expose what that inner filter parsed: service
 * messages, output variables, artifacts, actions and the result message. Writes, drains and
 * restores share one lock over the cache list. A drain hands back the pending lines and empties
 * the cache; restoring puts those lines back ahead of any lines written in between.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Integrations.Ssh;

public class CachedScriptOutputFilter : IScriptOutputFilter
{
    /// <summary>
    /// The inner filter is given NoOpTaskLog and NoOpCalamariDataLogger instances, so this class
    /// reads its results only through the properties below.
    /// </summary>
    private readonly ScriptOutputFilter scriptOutputFilter = new(new NoOpTaskLog(), new NoOpCalamariDataLogger(), null);
    private readonly Lock cacheLock = new();
    private readonly List<ProcessOutput> cachedOutput = new();

    public List<ServiceMessage> ServiceMessages => scriptOutputFilter.ServiceMessages;
    public OutputVariableCollection OutputVariables => scriptOutputFilter.OutputVariables;
    public List<CollectedArtifact> Artifacts => scriptOutputFilter.Artifacts;
    public List<ScriptOutputAction> Actions => scriptOutputFilter.Actions;
    public string? ResultMessage => scriptOutputFilter.ResultMessage;

    public void Write(IEnumerable<ProcessOutput> output)
    {
        using var _ = cacheLock.EnterScope();
        foreach (var o in output)
        {
            cachedOutput.Add(o);
            scriptOutputFilter.Write(o.Source, o.Text);
        }
    }

    public void Write(ProcessOutputSource source, string text)
    {
        using var _ = cacheLock.EnterScope();
        cachedOutput.Add(new(source, text));
        scriptOutputFilter.Write(source, text);
    }

    public void Finish()
    {
        scriptOutputFilter.Finish();
    }

    public List<ProcessOutput> GetAndClearExistingOutput()
    {
        using var _ = cacheLock.EnterScope();
        var output = cachedOutput.ToList();
        cachedOutput.Clear();
        return output;
    }

    public void RestorePreviouslyClearedOutput(List<ProcessOutput> output)
    {
        using var _ = cacheLock.EnterScope();
        // Inserting at index 0 preserves order: if [a, b] was drained, then c was written,
        // restoring [a, b] gives [a, b, c].
        cachedOutput.InsertRange(0, output);
    }
}
