/*
 * Publishes, as an event, the result of processing one set of script output actions. The set is
 * identified by its id together with the process execution, space and server task it belongs to.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// The script output actions of one action set were processed; carries what they changed.
/// </summary>
public class ScriptOutputActionsProcessedEvent : IEvent
{
    /// <summary>
    /// processExecutionId is a plain string, unlike the typed ids beside it.
    /// </summary>
    public ScriptOutputActionsProcessedEvent(string processExecutionId, ScriptOutputActionProcessResult scriptOutputActionProcessResult, SpaceId spaceId, ServerTaskId serverTaskId, ScriptOutputActionSetId scriptOutputActionSetId)
    {
        ProcessExecutionId = processExecutionId;
        ScriptOutputActionProcessResult = scriptOutputActionProcessResult;
        SpaceId = spaceId;
        ServerTaskId = serverTaskId;
        ScriptOutputActionSetId = scriptOutputActionSetId;
    }

    public string ProcessExecutionId { get; }
    public ScriptOutputActionProcessResult ScriptOutputActionProcessResult { get; }
    public SpaceId SpaceId { get; }
    /// <summary>
    /// This event exposes a ServerTaskId property but does not implement IHaveServerTaskId, unlike
    /// the variable persistence event.
    /// </summary>
    public ServerTaskId ServerTaskId { get; }
    public ScriptOutputActionSetId ScriptOutputActionSetId { get; }
}
