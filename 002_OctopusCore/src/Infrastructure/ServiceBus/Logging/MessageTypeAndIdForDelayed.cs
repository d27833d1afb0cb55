/*
 * Adds a delayed message id to the pair; the inherited ToString leaves that id out.
 */
namespace Octopus.Core.Infrastructure.ServiceBus.Logging
{
    public class MessageTypeAndIdForDelayed : MessageTypeAndId
    {
        public MessageTypeAndIdForDelayed(string messageType, string messageId, string delayedMessageId) : base(messageType, messageId)
        {
            DelayedMessageId = delayedMessageId;
        }

        public string DelayedMessageId { get; }
    }
}
