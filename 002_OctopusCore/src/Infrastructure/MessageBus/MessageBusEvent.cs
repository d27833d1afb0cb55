/*
 * Persisted form of a published event. Payload and metadata live together in one JSON column
 * record, while sequence number, payload type name and creation time are separate fields. Payload
 * and Metadata are not mapped themselves but read through to that record.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using Octopus.Data.Model;
using Octopus.Core.Extensions;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Octopus.Core.Infrastructure.MessageBus;

public class MessageBusEvent : IId<long>, ICanBePersisted
{
    static readonly Dictionary<string, object> EmptyMetadata = new();

    protected MessageBusEvent(long sequenceNumber, DateTimeOffset created, string payloadType)
    {
        SequenceNumber = sequenceNumber;
        Created = created;
        PayloadType = payloadType;
    }

    public MessageBusEvent(IEvent payload, DateTimeOffset created, IReadOnlyDictionary<string, object> metadata)
    {
        SequenceNumber = 0;
        Payload = payload;
        PayloadType = payload.GetType().FriendlyName();
        Created = created;
        Metadata = metadata;
    }

    [NotMapped] public long Id => SequenceNumber;

    public long SequenceNumber { get; }

    [NotMapped] public IEvent Payload
    {
        get => Json.Payload;
        // Each set replaces Json with a copy made by with, keeping the other member as it was.
        protected set => Json = Json with { Payload = value };
    }

    JsonColumn Json { get; set; } = new();

    public string PayloadType { get; }
    public DateTimeOffset Created { get; }

    [NotMapped] public IReadOnlyDictionary<string, object> Metadata
    {
        get => Json.Metadata;
        // Null or empty metadata is stored as the shared static empty dictionary. Otherwise a copy
        // is taken, so later changes to the caller's dictionary do not reach the event.
        protected set => Json = Json with { Metadata = value is null || value.Count == 0 ? EmptyMetadata : new(value) };
    }

    public override string ToString()
    {
        return $"{nameof(MessageBusEvent)} {SequenceNumber} {Payload}";
    }

    internal record JsonColumn
    {
        public IEvent Payload { get; init; }
        public Dictionary<string, object> Metadata { get; init; } = new();
    }
}
