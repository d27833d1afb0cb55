/*
 * Implements the core message session by forwarding every publish, send, subscribe and unsubscribe
 * to the NServiceBus session of the endpoint INsbEndpointSelector returns at that moment. The
 * explicit IMessageSession members route to the public overloads, which default to an
 * uncancellable token. No endpoint is held here: the selector is asked again on each call, and its
 * session is read through MessageSession.Value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.MessageContracts;
using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.ExecutionsV2.Infrastructure;

public class CoreMessageSession : ICoreMessageSession
{
    /// <summary>
    /// Set only in the constructor; it is the single source of the session every operation uses.
    /// </summary>
    INsbEndpointSelector nsbEndpointSelector;

    public CoreMessageSession(INsbEndpointSelector nsbEndpointSelector)
    {
        this.nsbEndpointSelector = nsbEndpointSelector;
    }

    // NServiceBus 7.0.1's session members carry no token: each forwards to the overload below.
    Task IMessageSession.Publish(object message, PublishOptions publishOptions) => Publish(message, publishOptions);
    Task IMessageSession.Publish<T>(Action<T> messageConstructor, PublishOptions publishOptions) => Publish(messageConstructor, publishOptions);
    Task IMessageSession.Send(object message, SendOptions sendOptions) => Send(message, sendOptions);
    Task IMessageSession.Send<T>(Action<T> messageConstructor, SendOptions sendOptions) => Send(messageConstructor, sendOptions);
    Task IMessageSession.Subscribe(Type eventType, SubscribeOptions subscribeOptions) => Subscribe(eventType, subscribeOptions);
    Task IMessageSession.Unsubscribe(Type eventType, UnsubscribeOptions unsubscribeOptions) => Unsubscribe(eventType, unsubscribeOptions);

    /// <summary>
    /// The default token is CancellationToken.None, so callers that omit it cannot cancel the
    /// publish.
    /// </summary>
    public async Task Publish(
        object message,
        PublishOptions publishOptions,
        CancellationToken cancellationToken = new CancellationToken())
    {
        // Selection happens per call, so a different endpoint chosen by the selector is used from
        // the next message on.
        await nsbEndpointSelector.SelectEndpointToPublishFrom().MessageSession.Value.Publish(message, publishOptions, cancellationToken);
    }

    public async Task Publish<T>(
        Action<T> messageConstructor,
        PublishOptions publishOptions,
        CancellationToken cancellationToken = new CancellationToken())
    {
        await nsbEndpointSelector.SelectEndpointToPublishFrom().MessageSession.Value.Publish(messageConstructor, publishOptions, cancellationToken);
    }

    public  async Task Send(
        object message,
        SendOptions sendOptions,
        CancellationToken cancellationToken = new CancellationToken())
    {
        // Send uses SelectEndpointToPublishFrom too; there is no separate selection for sends.
        await nsbEndpointSelector.SelectEndpointToPublishFrom().MessageSession.Value.Send(message, sendOptions, cancellationToken);
    }

    public async Task Send<T>(
        Action<T> messageConstructor,
        SendOptions sendOptions,
        CancellationToken cancellationToken = new CancellationToken())
    {
        await nsbEndpointSelector.SelectEndpointToPublishFrom().MessageSession.Value.Send(messageConstructor, sendOptions, cancellationToken);
    }

    public async Task Subscribe(
        Type eventType,
        SubscribeOptions subscribeOptions,
        CancellationToken cancellationToken = new CancellationToken())
    {
        // Subscribe and Unsubscribe also go through the publishing endpoint's session.
        await nsbEndpointSelector.SelectEndpointToPublishFrom().MessageSession.Value.Subscribe(eventType, subscribeOptions, cancellationToken);
    }

    public async Task Unsubscribe(
        Type eventType,
        UnsubscribeOptions unsubscribeOptions,
        CancellationToken cancellationToken = new CancellationToken())
    {
        await nsbEndpointSelector.SelectEndpointToPublishFrom().MessageSession.Value.Unsubscribe(eventType, unsubscribeOptions, cancellationToken);
    }
}
