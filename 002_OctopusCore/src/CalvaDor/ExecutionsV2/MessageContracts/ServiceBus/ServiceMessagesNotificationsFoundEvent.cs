using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// A script's output held service messages that notify (rather than act); they are published in
/// the context of the task they came from.
/// </summary>
public record ServiceMessagesNotificationsFoundEvent(TaskExecutionContextDto TaskExecutionContext) : IEvent
{
    public List<ScriptOutputAction> ServiceMessageNotificationActions { get; init; } = new();
}
