/*
 * Two states of built-in feed synchronization: idle, or indexing packages.
 */
namespace Octopus.Core.BuiltInFeed
{
    public enum SynchronizationState
    {
        Idle,
        Indexing
    }
}
