/*
 * Builds a gRPC stream connection with a token that is already cancelled, as for a client that has
 * gone away, and expects QueueMessage to fail with ChannelClosedException because the outgoing
 * queue was completed when the connection was built.
 */
using System.Threading.Channels;
using Google.Protobuf.WellKnownTypes;
using CalvaDor.MessageContracts.Grpc;
using Grpc.Core;
using Octopus.Core.Grpc.Stream;
using Serilog;

namespace Octopus.Tests.Core.Grpc;

public class GrpcStreamConnectionTests
{
    [Fact]
    public async Task A_connection_made_after_its_client_has_gone_is_built_with_its_outgoing_queue_completed()
    {
        var connection = new GrpcStreamConnection<Empty, Empty>(StreamConnectionId.FromGrpcClientId(new GrpcClientId("client-1")),
            Substitute.For<IAsyncStreamReader<Empty>>(), Substitute.For<IServerStreamWriter<Empty>>(),
            (_, _) => Task.CompletedTask, Substitute.For<ILogger>(), new CancellationToken(true));

        await Assert.ThrowsAsync<ChannelClosedException>(() => connection.QueueMessage(new Empty(), CancellationToken.None));
    }
}
