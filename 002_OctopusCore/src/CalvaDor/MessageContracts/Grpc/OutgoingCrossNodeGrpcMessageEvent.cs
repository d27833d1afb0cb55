using System.ComponentModel.DataAnnotations;
using Octopus.Core.Grpc.Stream;

namespace CalvaDor.MessageContracts.Grpc;

/// <summary>
/// A message for a gRPC stream that another cluster node holds, published for every node; only the node holding the stream queues it.
/// The type arguments name the stream's incoming and outgoing message types, so each stream's
/// handlers receive only their own events.
/// </summary>
[MessageContract]
public class OutgoingCrossNodeGrpcMessageEvent<TIncomingMessage, TOutgoingMessage> : IEvent
{
    public OutgoingCrossNodeGrpcMessageEvent(StreamConnectionId streamConnectionId, byte[] payload)
    {
        StreamConnectionId = streamConnectionId;
        Payload = payload;
    }

    [Required]
    public StreamConnectionId StreamConnectionId { get; }

    /// <summary>The serialized protobuf message.</summary>
    [Required]
    public byte[] Payload { get; }
}
