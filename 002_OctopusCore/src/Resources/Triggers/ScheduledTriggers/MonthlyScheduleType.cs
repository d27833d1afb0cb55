/*
 * Tells a monthly schedule to use either a date or a day of the month.
 */
namespace Octopus.Core.Resources.Triggers.ScheduledTriggers
{
    public enum MonthlyScheduleType
    {
        DateOfMonth,
        DayOfMonth
    }
}
