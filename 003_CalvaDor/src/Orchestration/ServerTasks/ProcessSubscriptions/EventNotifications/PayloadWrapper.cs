/*
 * Wraps a payload with its runtime type name and the UTC time of wrapping. The payload must be
 * non-null because its type is read.
 */
namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications;

public class PayloadWrapper
{
    public PayloadWrapper(dynamic payload)
    {
        Payload = payload;
        EventType = payload.GetType().Name;
        Timestamp = DateTimeOffset.UtcNow;
    }

    public DateTimeOffset Timestamp { get; }
    public string EventType { get; }
    public object Payload { get; }
}
