/*
 * Immutable pair of a sequence number and an event type, both fixed in the constructor.
 */
using System;

namespace Octopus.Core.Infrastructure.MessageBus;

public class PublishResult
{
    public PublishResult(long sequenceNumber, Type eventType)
    {
        SequenceNumber = sequenceNumber;
        EventType = eventType;
    }

    public long SequenceNumber { get; }
        
    public Type EventType { get; }
}
