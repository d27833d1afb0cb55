/*
 * Result of one offline-drop step: either completed, with a fresh id and no messages, or
 * executing, with one message; IsExecuting is true exactly when messages exist.
 */
using System.Linq;
using NServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    public class OfflineDropOperation
    {
        public OfflineDropOperationId Id { get; }
        public IMessage[] Messages { get; }

        public bool IsExecuting => Messages.Any();

        OfflineDropOperation(OfflineDropOperationId id, params IMessage[] messages)
        {
            Id = id;
            Messages = messages;
        }

        public static OfflineDropOperation Completed()
        {
            return new OfflineDropOperation(new OfflineDropOperationId());
        }


        public static OfflineDropOperation Executing(OfflineDropOperationId id, IMessage message)
        {
            return new OfflineDropOperation(id, message);
        }
    }
}
