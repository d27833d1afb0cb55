/*
 * Two monthly schedule modes; DateOfMonth is 0 and therefore the default.
 */
namespace Octopus.Core.UpgradeScripts.Helpers;

public enum MonthlyScheduleType
{
    DateOfMonth = 0,
    DayOfMonth = 1
}
