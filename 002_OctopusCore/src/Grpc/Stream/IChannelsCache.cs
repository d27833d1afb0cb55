/*
 * Caches one Channel per request id, held as Lazy values; TryGetValue's out value may be null when
 * it returns false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;

namespace Octopus.Core.Grpc.Stream
{
    public interface IChannelsCache<TIncomingMessage>
    {
        Channel<TIncomingMessage> GetOrAdd(string requestId);
        bool TryGetValue(string requestId, [MaybeNullWhen(false)] out Lazy<Channel<TIncomingMessage>>? value);
        void Remove(string requestId);
    }
}
