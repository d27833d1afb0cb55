// Stand-in for the Octopus.Time library (outside code that no registry here serves): written from this program's calls.
using NodaTime;

namespace Octopus.Time;

/// <summary>
/// The time now, asked through one seam so that the program never reads the machine clock directly.
/// It is also a NodaTime clock (GetCurrentInstant), so it can be handed to NodaTime code.
/// </summary>
public interface IClock : NodaTime.IClock
{
    /// <summary>Now, in UTC (offset zero).</summary>
    DateTimeOffset GetUtcTime();

    /// <summary>Now, at this machine's local offset.</summary>
    DateTimeOffset GetLocalTime();
}

/// <summary>The clock that reads the machine's time.</summary>
public class DefaultClock : IClock
{
    public static readonly DefaultClock Instance = new();

    public DateTimeOffset GetUtcTime() => DateTimeOffset.UtcNow;

    public DateTimeOffset GetLocalTime() => DateTimeOffset.Now;

    public Instant GetCurrentInstant() => NodaTime.SystemClock.Instance.GetCurrentInstant();
}
