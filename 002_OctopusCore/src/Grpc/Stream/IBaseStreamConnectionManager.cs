/*
 * Shared contract for managing gRPC stream connections keyed by StreamConnectionId. It covers
 * checking that a connection exists, refreshing connection records, removing a connection and
 * awaiting its completion. The generic form adds typed access to a connection's
 * GrpcStreamConnection for its message types.
 */
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Grpc.Stream
{
    public interface IBaseStreamConnectionManager
    {
        bool ConnectionExists(StreamConnectionId connectionId);
        Task<bool> ConnectionExistsAnywhere(StreamConnectionId connectionId, CancellationToken cancellationToken);
        Task RefreshAllConnectionRecords(CancellationToken cancellationToken);
        Task RemoveConnection(StreamConnectionId connectionId, CancellationToken cancellationToken);
        Task WaitForConnectionCompletion(StreamConnectionId connectionId, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Both the incoming and the outgoing message types must be protobuf IMessage types.
    /// </summary>
    public interface IBaseStreamConnectionManager<TIncomingMessage, TOutgoingMessage> : IBaseStreamConnectionManager where TIncomingMessage : IMessage where TOutgoingMessage : IMessage
    {
        GrpcStreamConnection<TIncomingMessage, TOutgoingMessage> GetConnection(StreamConnectionId connectionId);
    }
}
