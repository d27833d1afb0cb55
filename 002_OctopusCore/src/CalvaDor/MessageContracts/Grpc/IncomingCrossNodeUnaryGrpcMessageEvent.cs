using System.ComponentModel.DataAnnotations;
using Octopus.Core.Grpc.Stream;

namespace CalvaDor.MessageContracts.Grpc;

/// <summary>
/// The answer to a unary request that was sent on another node's gRPC stream, published for every node; only the node waiting on the request id reads it.
/// The type arguments name the stream's incoming and outgoing message types, so each stream's
/// handlers receive only their own events.
/// </summary>
[MessageContract]
public class IncomingCrossNodeUnaryGrpcMessageEvent<TIncomingMessage, TOutgoingMessage> : IEvent
{
    public IncomingCrossNodeUnaryGrpcMessageEvent(string requestId, StreamConnectionId streamConnectionId, byte[] payload)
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
