// Stand-in for the Octopus.Time library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Time;

/// <summary>Waiting, asked through one seam so that a wait can be shortened where time is faked.</summary>
public interface ISleep
{
    /// <summary>Blocks the calling thread for the given number of milliseconds.</summary>
    void For(int milliseconds);

    /// <summary>Waits for the given time without blocking a thread; ends early (throwing) when the token is cancelled.</summary>
    Task ForAsync(TimeSpan duration, CancellationToken cancellationToken);
}
