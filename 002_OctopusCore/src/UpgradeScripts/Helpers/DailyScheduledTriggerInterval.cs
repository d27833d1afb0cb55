/*
 * Three daily trigger repeat intervals with explicit values 0 to 2.
 */
namespace Octopus.Core.UpgradeScripts.Helpers;

public enum DailyScheduledTriggerInterval
{
    OnceDaily = 0,
    OnceHourly = 1,
    OnceEveryMinute = 2
}
