/*
 * Holds the outcome of the latest upgrade check; the value is null until the first update.
 */
namespace CalvaDor.Schedules
{
    public class CheckForOctopusUpgradesTaskHistory
    {
        public void UpdateLastRunStatus(bool lastRunSucceeded)
        {
            LastRunSucceeded = lastRunSucceeded;
        }

        public bool? LastRunSucceeded { get; private set; }
    }
}
