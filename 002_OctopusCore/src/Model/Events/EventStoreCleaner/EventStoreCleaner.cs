using Octopus.Core.RelationalStorage;
using Octopus.Time;

namespace Octopus.Core.Model.Events.EventStoreCleaner;

/// <summary>
/// Holds only the relational store and clock it is given; any cleanup works through these two.
/// </summary>
public class EventStoreCleaner : IEventStoreCleaner
{
    readonly IRawRelationalStore store;
    readonly IClock clock;

    public EventStoreCleaner(IRawRelationalStore store, IClock clock)
    {
        this.store = store;
        this.clock = clock;
    }
}
