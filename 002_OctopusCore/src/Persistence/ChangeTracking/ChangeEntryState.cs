/*
 * The states a tracked change entry can be in: unchanged, deleted, modified or added.
 */
namespace Octopus.Core.Persistence.ChangeTracking;

public enum ChangeEntryState
{
    Unchanged,
    Deleted,
    Modified,
    Added
}
