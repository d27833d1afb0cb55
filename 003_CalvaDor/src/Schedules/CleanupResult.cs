/*
 * The outcome of a cleanup: either clean, or held back because tasks are still running or finished
 * only recently.
 */
namespace CalvaDor.Schedules
{
    public enum CleanupResult
    {
       Clean,
       OutstandingTasksAreStillRunning,
       LastTaskFinishedOnlyRecently
    }
}
