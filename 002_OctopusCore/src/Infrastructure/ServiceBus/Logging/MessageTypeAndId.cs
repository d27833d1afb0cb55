/*
 * Immutable message type and id pair; ToString joins them with one space, so type "Foo" and id
 * "42" give "Foo 42".
 */
namespace Octopus.Core.Infrastructure.ServiceBus.Logging
{
    public class MessageTypeAndId
    {
        public MessageTypeAndId(string messageType, string messageId)
        {
            MessageType = messageType;
            MessageId = messageId;
        }

        public string MessageType { get; }
        public string MessageId { get; }

        public override string ToString()
        {
            return $"{MessageType} {MessageId}";
        }
    }
}
