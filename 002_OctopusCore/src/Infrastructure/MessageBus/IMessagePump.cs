using System;

namespace Octopus.Core.Infrastructure.MessageBus
{
    /// <summary>
    /// Gets messages from a specific storage<br />
    /// Allows message to be dispatched to their handlers
    /// </summary>
    public interface IMessagePump : IAsyncDisposable
    {
        /// <summary>
        /// Starts processing messages
        /// </summary>
        void Start();
    }
}
