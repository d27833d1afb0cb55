using NServiceBus;

namespace Octopus.Core.Infrastructure.ServiceBus;

/// <summary>
/// Handles a side effect (a command an aggregate raised for an integration to carry out) as it
/// arrives from the service bus: <c>Handle(sideEffect, context)</c>. The bus finds and calls
/// these handlers like any other message handler.
/// </summary>
public interface IHandleSideEffect<TSideEffect> : IHandleMessages<TSideEffect>
{
}
