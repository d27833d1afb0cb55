using NodaTime;

namespace Octopus.Core.Infrastructure.MessageBus.Transports.SqlServer
{
    /// <summary>
    /// A cache of recently pumped <see cref="MessageBusEvent"/>s. The bus pump will check this cache and
    /// if the <see cref="MessageBusEvent"/>s are found the data will not be read from the database.
    /// <remarks>
    /// This is only needed because the event data is decrypted. It stops the pump from redecrypting potentially large
    /// numbers of events over and over again
    /// </remarks>
    /// </summary>
    public interface IMessageBusEventCache
    {
        /// <summary>
        /// The current number of items in the cache
        /// </summary>
        int CacheSize { get; }
        
        /// <summary>
        /// The duration that items can remain in the cache. 
        /// </summary>
        Duration CacheDuration { get; }

        /// <summary>
        /// Tries to read an item from the cache
        /// This method is thread safe.
        /// </summary>
        /// <param name="sequenceNumber">The sequence number to find</param>
        /// <param name="messageBusEvent">The <see cref="MessageBusEvent"/> if found otherwise null</param>
        /// <returns>Returns false if the item is not found and true if it is found</returns>
        bool TryGet(long sequenceNumber, out MessageBusEvent? messageBusEvent);
        
        /// <summary>
        /// Stores multiple events in the cache
        /// This method is thread safe
        /// </summary>
        /// <param name="messageBusEvents">The events to store</param>
        void Store(params MessageBusEvent[] messageBusEvents);
    }
}
