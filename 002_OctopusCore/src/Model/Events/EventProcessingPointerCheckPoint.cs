namespace Octopus.Core.Model.Events;

/// <summary>
/// Where a named pointer stands in the event stream when it is read: the events with an auto id up
/// to and including UpToEventAutoId are the ones to process.
/// </summary>
public class EventProcessingPointerCheckPoint
{
    public EventProcessingPointerCheckPoint(EventProcessingPointerCheckPoints pointer, long upToEventAutoId)
    {
        Pointer = pointer;
        UpToEventAutoId = upToEventAutoId;
    }

    public EventProcessingPointerCheckPoints Pointer { get; }
    public long UpToEventAutoId { get; }
}
