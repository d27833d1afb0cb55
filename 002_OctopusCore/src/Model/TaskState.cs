/*
 * Task lifecycle states, numbered from 1, so the default value 0 matches none of them.
 */
namespace Octopus.Core.Model
{
    public enum TaskState
    {
        Queued = 1,
        Executing = 2,
        Failed = 3,
        Canceled = 4,
        TimedOut = 5,
        Success = 6,
        Paused = 7
    }
}
