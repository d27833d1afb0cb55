/*
 * Persisted record of how far a consumer group has read, held as a sequence number with a
 * last-modified time. The attribute requires ConsumerGroupId to be unique across cursors. Id and
 * ConsumerGroupId are fixed at construction, while SequenceNumber and LastModified can be updated.
 */
using Octopus.Core.Model;
using Octopus.Data.Model;

namespace Octopus.Core.Infrastructure.MessageBus;

[UniqueConstraint("MessageBusCursor_ConsumerGroupIdUnique",
    "A message bus cursor with this consumerGroupId already exists. Please choose a different consumerGroupId.",
    new[] { nameof(ConsumerGroupId) })]
public class MessageBusCursor : IId, ICanBePersisted
{
    public MessageBusCursor(string id, long sequenceNumber, string consumerGroupId, DateTimeOffset lastModified)
    {
        Id = id;
        SequenceNumber = sequenceNumber;
        ConsumerGroupId = consumerGroupId;
        LastModified = lastModified;
    }

    public string Id { get; }
    public long SequenceNumber { get; set; }
    public string ConsumerGroupId { get; }

    public DateTimeOffset LastModified { get; set; }

    public override string ToString()
    {
        return $"{nameof(MessageBusCursor)} {SequenceNumber}: {ConsumerGroupId}";
    }
}
