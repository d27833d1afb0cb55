/*
 * Seven trigger filter kinds with fixed values 0 to 6; MachineFilter, value 0, is the default.
 */
namespace Octopus.Core.UpgradeScripts.Helpers;

public enum TriggerFilterType
{
    MachineFilter = 0,
    DailySchedule = 1,
    DaysPerWeekSchedule = 2,
    DaysPerMonthSchedule = 3,
    CronExpressionSchedule = 4,
    OnceDailySchedule = 5,
    ContinuousDailySchedule = 6
}
