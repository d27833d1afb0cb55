// Stand-in for the NServiceBus.Transport.SqlServer package (outside code that no registry here serves): written from this program's calls.
namespace NServiceBus.Transport.SqlServer;

/// <summary>How often an endpoint's input queue is checked for messages, and how many it takes at a time.</summary>
public class QueuePeekerOptions
{
    TimeSpan delay = TimeSpan.FromSeconds(1);
    int? maxRecordsToPeek;

    /// <summary>The wait between two checks of an empty queue.</summary>
    public TimeSpan Delay
    {
        get => delay;
        set => delay = value > TimeSpan.Zero ? value : throw new ArgumentOutOfRangeException(nameof(value), value, "The peek delay must be positive.");
    }

    /// <summary>The most messages read in one check; null leaves the transport's own number.</summary>
    public int? MaxRecordsToPeek
    {
        get => maxRecordsToPeek;
        set => maxRecordsToPeek = value is null or > 0 ? value : throw new ArgumentOutOfRangeException(nameof(value), value, "The peek batch size must be positive.");
    }
}
