/*
 * Three runbook snapshot event kinds numbered 0 to 2, with Created first.
 */
namespace Octopus.Core.Resources.Runbooks.Events
{
    public enum RunbookSnapshotEventType
    {
        Created,
        Deleted,
        Published
    }
}
