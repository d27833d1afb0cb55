namespace Octopus.Core.Model.Events;

/// <summary>
/// The named points in the event stream that event processing jobs read up to.
/// </summary>
public enum EventProcessingPointerCheckPoints
{
    /// <summary>
    /// The newest event stored so far: a processing run handles the events up to it, and later
    /// events wait for the next run.
    /// </summary>
    LastProcessedEvent
}
