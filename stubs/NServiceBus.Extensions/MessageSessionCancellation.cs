// Stand-in for the NServiceBus 8+ members that the served NServiceBus 7.0.1 lacks: the CancellationToken overloads of the message session and the endpoint instance.
using NServiceBus;

// NServiceBus 8+ passes a CancellationToken to each operation of a message session. 7.0.1's
// operations take none, so each overload gives up before it starts when the token is already
// cancelled and otherwise does the 7.0.1 operation. Declared outside any namespace: in 8+ these are
// members of the session itself, visible wherever the session type is.
public static class NServiceBusMessageSessionCancellation
{
    public static Task Send(this IMessageSession session, object message, SendOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return session.Send(message, options);
    }

    public static Task Send<T>(this IMessageSession session, Action<T> messageConstructor, SendOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return session.Send(messageConstructor, options);
    }

    /// <summary>Sends to the destination that routing gives the message's type.</summary>
    public static Task Send(this IMessageSession session, object message, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return session.Send(message, new SendOptions());
    }

    public static Task Publish(this IMessageSession session, object message, PublishOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return session.Publish(message, options);
    }

    public static Task Publish<T>(this IMessageSession session, Action<T> messageConstructor, PublishOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return session.Publish(messageConstructor, options);
    }

    public static Task Subscribe(this IMessageSession session, Type eventType, SubscribeOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return session.Subscribe(eventType, options);
    }

    public static Task Unsubscribe(this IMessageSession session, Type eventType, UnsubscribeOptions options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return session.Unsubscribe(eventType, options);
    }

    /// <summary>
    /// In 8+ a cancelled token makes the stop quicker rather than refusing it; 7.0.1 has a single,
    /// graceful stop, so the endpoint is always stopped.
    /// </summary>
    public static Task Stop(this IEndpointInstance endpoint, CancellationToken cancellationToken) => endpoint.Stop();
}
