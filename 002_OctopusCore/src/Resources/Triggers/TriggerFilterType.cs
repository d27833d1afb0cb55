/*
 * Trigger filter kinds: machine, several schedule shapes, feeds and Git. Adding new kinds at the
 * end keeps MachineFilter at 0 and every other number stable.
 */
namespace Octopus.Core.Resources.Triggers;

public enum TriggerFilterType
{
    MachineFilter,
    DailySchedule,
    DaysPerWeekSchedule,
    DaysPerMonthSchedule,
    CronExpressionSchedule,
    OnceDailySchedule,
    ContinuousDailySchedule,
    FeedFilter,
    ArcFeedFilter,
    GitFilter,
    OnceDailyScheduleUtc
}
