/*
 * A per-type flag that starts false and becomes true for good once MarkAsResolved is called.
 */
namespace Octopus.Core.Infrastructure.ResolutionTracking;

public class ResolutionTracker<T> where T : class
{
    public bool HasBeenResolved { get; private set; }

    public void MarkAsResolved()
    {
        HasBeenResolved = true;
    }
}
