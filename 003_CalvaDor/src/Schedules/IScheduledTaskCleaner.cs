/*
 * Declares cleanup for a named task, told how many to keep, reporting the outcome as a
 * CleanupResult.
 */
namespace CalvaDor.Schedules
{
    public interface IScheduledTaskCleaner
    {
        CleanupResult PerformCleanup(string taskName, int numberToKeep);
    }
}
