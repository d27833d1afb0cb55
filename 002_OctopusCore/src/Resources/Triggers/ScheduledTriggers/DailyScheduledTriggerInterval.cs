/*
 * How often a daily scheduled trigger fires; OnceDaily is the default.
 */
namespace Octopus.Core.Resources.Triggers.ScheduledTriggers
{
    public enum DailyScheduledTriggerInterval
    {
        OnceDaily,
        OnceHourly,
        OnceEveryMinute
    }
}
