// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Time;

namespace Octopus.Shared.Time;

/// <summary>Waits for real.</summary>
public class Sleep : ISleep
{
    public void For(int milliseconds) => Thread.Sleep(milliseconds);

    public Task ForAsync(TimeSpan duration, CancellationToken cancellationToken) => Task.Delay(duration, cancellationToken);
}
