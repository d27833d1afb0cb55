/*
 * Lists the states of an activity, from pending and running to its final results.
 */
namespace Octopus.Core.Resources
{
    public enum ActivityStatus
    {
        Pending,
        Running,
        Success,
        Failed,
        Skipped,
        SuccessWithWarning,
        Canceled
    }
}
