/*
 * Async callback signature that processes one incoming stream message, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Grpc.Stream
{
    public delegate Task HandleIncomingMessage<in TIncomingMessage>(TIncomingMessage message, CancellationToken cancellationToken);
}
