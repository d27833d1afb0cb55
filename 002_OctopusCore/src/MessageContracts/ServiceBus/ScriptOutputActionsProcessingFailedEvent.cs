using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Common.MessageContracts.ServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Processing the script output actions of one action set failed; carries the error as a known
/// execution error, or null when the exception maps to none.
/// </summary>
public class ScriptOutputActionsProcessingFailedEvent : IEvent
{
    public ScriptOutputActionsProcessingFailedEvent(string processExecutionId, KnownExecutionErrorDto? knownExecutionErrorDto, SpaceId spaceId, ServerTaskId serverTaskId, ScriptOutputActionSetId scriptOutputActionSetId)
    {
        ProcessExecutionId = processExecutionId;
        KnownExecutionErrorDto = knownExecutionErrorDto;
        SpaceId = spaceId;
        ServerTaskId = serverTaskId;
        ScriptOutputActionSetId = scriptOutputActionSetId;
    }

    public string ProcessExecutionId { get; }
    public KnownExecutionErrorDto? KnownExecutionErrorDto { get; }
    public SpaceId SpaceId { get; }
    public ServerTaskId ServerTaskId { get; }
    public ScriptOutputActionSetId ScriptOutputActionSetId { get; }
}
