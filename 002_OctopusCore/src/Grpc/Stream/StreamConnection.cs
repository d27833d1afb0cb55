using Google.Protobuf;
using Grpc.Core;
using CalvaDor.MessageContracts.Features.Observability;
using Serilog;

namespace Octopus.Core.Grpc.Stream;

/// <summary>
///     Handling of streaming messages TO and FROM Tentacle.
///
///     With TCP mode, gRPC Streaming let's Tentacle send arbitrary messages - like task updates - to the CalvaDor via a gRPC channel.
/// </summary>
/// <typeparam name="TIncomingMessage">Type of message CalvaDor receives</typeparam>
/// <typeparam name="TOutgoingMessage">Type of message CalvaDor sends</typeparam>
public class StreamConnection<TIncomingMessage, TOutgoingMessage> : GrpcStreamConnection<TIncomingMessage, TOutgoingMessage>
    where TIncomingMessage : IMessage
    where TOutgoingMessage : IMessage
{
    /// <summary>
    /// Called for every incoming message; its faults surface through HandleIncomingMessage.
    /// </summary>
    readonly Func<TIncomingMessage, CancellationToken, Task> incomingMessageHandler;

    public StreamConnection(
        StreamConnectionId connectionId,
        IAsyncStreamReader<TIncomingMessage> incomingMessageStream,
        IServerStreamWriter<TOutgoingMessage> outgoingMessageStream,
        Func<TIncomingMessage, CancellationToken, Task> incomingMessageHandler,
        ILogger logger,
        CancellationToken workerCancellationToken
    )
        : base(connectionId, incomingMessageStream, outgoingMessageStream, logger, workerCancellationToken) =>
        this.incomingMessageHandler = incomingMessageHandler;

    /// <summary>
    /// Awaiting lets exceptions and cancellation from the handler propagate to the base connection
    /// loop.
    /// </summary>
    protected override async Task HandleIncomingMessage(TIncomingMessage message, CancellationToken cancellationToken) =>
        await incomingMessageHandler(message, cancellationToken);
}
