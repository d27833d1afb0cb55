/*
 * Base handler that runs on every node receiving a cross-node unary response event. It routes the
 * response only to the node whose UnaryStreamConnectionManager is waiting for it. Derived classes
 * close the generic types and forward their Handle call to HandleInternal.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using CalvaDor.MessageContracts.Grpc;
using Serilog;

namespace Octopus.Core.Grpc.Stream;

public abstract class WriteGrpcMessageResponseToRequestNode<TIncomingMessage, TOutgoingMessage>
    where TIncomingMessage : IMessage, IHaveUnaryRequestId, new()
    where TOutgoingMessage : IMessage, IHaveUnaryRequestId, new()
{
    readonly ILogger logger;
    readonly IUnaryStreamConnectionManager<TIncomingMessage, TOutgoingMessage> streamConnectionManager;

    protected WriteGrpcMessageResponseToRequestNode(IUnaryStreamConnectionManager<TIncomingMessage, TOutgoingMessage> streamConnectionManager, ILogger logger)
    {
        this.logger = logger;
        this.streamConnectionManager = streamConnectionManager;
    }

    /// <summary>
    /// Delivers a response from another node to the local caller waiting in SendUnaryMessage.
    /// </summary>
    public async Task HandleInternal(IncomingCrossNodeUnaryGrpcMessageEvent<TIncomingMessage, TOutgoingMessage> e, CancellationToken cancellationToken)
    {
        // Checking first lets nodes that never sent this request, or whose wait already ended,
        // skip the event. Without the check, WriteResultToChannel would throw for a missing
        // channel.
        if (streamConnectionManager.IsCurrentNodeWaitingForResponse(e.RequestId))
        {
            logger.Verbose("Received gRPC response of type '{Type}' from another node", typeof(TIncomingMessage).Name);

            // The payload holds protobuf bytes, and the deserialized message carries the request
            // id WriteResultToChannel uses to find the channel.
            var asyncMessage = e.Payload.Deserialize<TIncomingMessage>();
            await streamConnectionManager.WriteResultToChannel(asyncMessage, cancellationToken);
        }
    }
}
