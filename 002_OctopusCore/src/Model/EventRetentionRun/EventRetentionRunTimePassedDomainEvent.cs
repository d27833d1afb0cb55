/*
 * Raised by EventRetentionRun.TimePasses; it carries the run itself so handlers can act on it.
 */
namespace Octopus.Core.Model.EventRetentionRun;

public class EventRetentionRunTimePassedDomainEvent : IDomainEvent
{
    public EventRetentionRunTimePassedDomainEvent(EventRetentionRun eventRetentionRun)
    {
        EventRetentionRun = eventRetentionRun;
    }

    public EventRetentionRun EventRetentionRun { get; }
}
