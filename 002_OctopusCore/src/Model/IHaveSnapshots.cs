/*
 * Persisted, owned, keyed items that can be frozen and versioned, can take snapshots and can
 * compare against a previous snapshot.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model;

public interface IHaveSnapshots<TKey> : IHaveOwnerId, IId<TKey>, ICanBePersisted
{
    bool IsFrozen { get; }
    int Version { get; }
    bool HasChangedSinceLastSnapshot(IHaveSnapshots<TKey> lastSnapshot);
    IHaveSnapshots<TKey> Snapshot();
}
