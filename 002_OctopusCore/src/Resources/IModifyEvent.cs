/*
 * Writes itself to an event store that the caller passes in.
 */
using Octopus.Core.Model.Events;

namespace Octopus.Core.Resources
{
    public interface IModifyEvent
    {
        void WriteToEventStore(IEventStore eventStore);
    }
}
