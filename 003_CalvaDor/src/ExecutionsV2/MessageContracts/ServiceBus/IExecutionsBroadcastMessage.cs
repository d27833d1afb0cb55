using NServiceBus;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Marks a message that every execution it reaches must receive, rather than only the one it names
/// (see MessageExtensionMethods.IsExecutionsBroadcastMessage).
/// </summary>
public interface IExecutionsBroadcastMessage : IMessage
{
}
