using System;

namespace Octopus.Core.Infrastructure.MessageBus
{
    /// <summary>
    /// The factory is used to create a message pump
    /// </summary>
    public interface IMessagePumpFactory
    {
        /// <summary>
        /// Creates a new message pump instance for the desired handler type
        /// </summary>
        IMessagePump Build(Type handlerType);
    }
}
