/*
 * Gives out one bounded channel per request ID, created on first use and kept until Remove is
 * called.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;

namespace Octopus.Core.Grpc.Stream;

internal class ChannelsCache<TIncomingMessage> : IChannelsCache<TIncomingMessage>
{
    private readonly ConcurrentDictionary<string, Lazy<Channel<TIncomingMessage>>> requestChannels = new();

    public Channel<TIncomingMessage> GetOrAdd(string requestId)
    {
        // Racing calls each pass a new Lazy, but only the stored one is read, so one channel is
        // built per ID; capacity 1 holds a single message at a time.
        return requestChannels.GetOrAdd(requestId, new Lazy<Channel<TIncomingMessage>>(() => Channel.CreateBounded<TIncomingMessage>(1))).Value;
    }

    public bool TryGetValue(string requestId, [MaybeNullWhen(false)] out Lazy<Channel<TIncomingMessage>> value)
    {
        return requestChannels.TryGetValue(requestId, out value);
    }

    public void Remove(string requestId)
    {
        requestChannels.TryRemove(requestId, out _);
    }
}
