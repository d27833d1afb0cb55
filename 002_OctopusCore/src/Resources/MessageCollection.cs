/*
 * Gives named list types for messages and for modify events, and a ModifyEvent that holds an event
 * builder and, when WriteToEventStore is called, stores it in the given event store under its
 * document and key types.
 */
using System.Collections.Generic;

namespace Octopus.Core.Resources
{
    public class MessageCollection : List<string>
    {
    }

    public class ModifyEventCollection : List<IModifyEvent>
    {
    }

    public class ModifyEvent<TDocument, TKey> : IModifyEvent
        where TDocument : class, Octopus.Data.Model.IId<TKey>
    {
        public ModifyEvent(Model.Events.EventBuilder<TDocument> updateEvent)
        {
            Event = updateEvent;
        }

        public Model.Events.EventBuilder<TDocument> Event { get; set; }

        public void WriteToEventStore(Model.Events.IEventStore eventStore)
        {
            eventStore.Store<TDocument, TKey>(Event);
        }
    }
}
