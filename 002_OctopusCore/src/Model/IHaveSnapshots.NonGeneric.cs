/*
 * A versioned, named document that can produce a snapshot of itself and tell whether it has
 * changed since the last snapshot.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model
{
    public interface IHaveSnapshots : IDocument, INamed
    {
        string OwnerId { get; }
        bool IsFrozen { get; }
        int Version { get; }
        bool HasChangedSinceLastSnapshot(IHaveSnapshots lastSnapshot);
        IHaveSnapshots Snapshot();
    }
}
