using NServiceBus;

namespace Octopus.Core.ExecutionsV2.Infrastructure;

/// <summary>
/// The message session the core side sends, publishes and subscribes through; CoreMessageSession
/// hands each call to the endpoint the selector picks.
/// </summary>
public interface ICoreMessageSession : IMessageSession
{
}
