using System.ComponentModel.DataAnnotations;
using Octopus.Core.Grpc.Stream;

namespace CalvaDor.MessageContracts.Grpc;

/// <summary>
/// A unary request for a gRPC stream that another cluster node holds, published for every node; only the node holding the stream sends it and answers with an IncomingCrossNodeUnaryGrpcMessageEvent under the same request id.
/// The type arguments name the stream's incoming and outgoing message types, so each stream's
/// handlers receive only their own events.
/// </summary>
[MessageContract]
public class OutgoingCrossNodeUnaryGrpcMessageEvent<TIncomingMessage, TOutgoingMessage> : IEvent
{
    public OutgoingCrossNodeUnaryGrpcMessageEvent(string requestId, StreamConnectionId streamConnectionId, byte[] payload)
    {
        RequestId = requestId;
        StreamConnectionId = streamConnectionId;
        Payload = payload;
    }

    [Required]
    public string RequestId { get; }

    [Required]
    public StreamConnectionId StreamConnectionId { get; }

    /// <summary>The serialized protobuf message.</summary>
    [Required]
    public byte[] Payload { get; }
}
