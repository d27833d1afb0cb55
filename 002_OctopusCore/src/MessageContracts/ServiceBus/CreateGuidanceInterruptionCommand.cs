using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using NServiceBus;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// Asks the core endpoint to create a guidance (guided failure) interruption for a failed step.
/// The answer is a creation succeeded or failed event that carries the same external interruption
/// id.
/// </summary>
public class CreateGuidanceInterruptionCommand : ICommand
{
    public CreateGuidanceInterruptionCommand(ServerTaskId serverTaskId,
        SpaceId spaceId,
        ExternalInterruptionId externalInterruptionId,
        CorrelationId taskLogCorrelationId,
        string actionName,
        IReadOnlyCollection<string> relatedDocumentIds,
        bool wasLastAttempt,
        bool addExcludeOption,
        bool isRequired)
    {
        ServerTaskId = serverTaskId;
        SpaceId = spaceId;
        ExternalInterruptionId = externalInterruptionId;
        TaskLogCorrelationId = taskLogCorrelationId;
        ActionName = actionName;
        RelatedDocumentIds = relatedDocumentIds;
        WasLastAttempt = wasLastAttempt;
        AddExcludeOption = addExcludeOption;
        IsRequired = isRequired;
    }

    public ServerTaskId ServerTaskId { get; }
    public SpaceId SpaceId { get; }
    public ExternalInterruptionId ExternalInterruptionId { get; }
    public CorrelationId TaskLogCorrelationId { get; }
    public string ActionName { get; }
    public IReadOnlyCollection<string> RelatedDocumentIds { get; }

    /// <summary>
    /// Whether the step has no retries left, so retrying is not offered.
    /// </summary>
    public bool WasLastAttempt { get; }

    /// <summary>
    /// Whether excluding the failed machine is offered.
    /// </summary>
    public bool AddExcludeOption { get; }

    /// <summary>
    /// Whether the step is required to run, so skipping it is not offered.
    /// </summary>
    public bool IsRequired { get; }
}
