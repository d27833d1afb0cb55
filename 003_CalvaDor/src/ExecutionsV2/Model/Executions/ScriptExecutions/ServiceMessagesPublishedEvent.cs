using System.Collections.Generic;
using NServiceBus;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptExecutions
{
    /// <summary>
    /// Raised after a script's status is processed: carries the service message actions that the
    /// script's output asked for, which may be none.
    /// </summary>
    public class ServiceMessagesPublishedEvent : IEvent
    {
        public List<ScriptOutputAction> ServiceMessageActions { get; init; } = new();
    }
}
