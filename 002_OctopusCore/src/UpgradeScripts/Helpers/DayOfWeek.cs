/*
 * Same numbering as System.DayOfWeek: Sunday 0 through Saturday 6.
 */
namespace Octopus.Core.UpgradeScripts.Helpers;

public enum DayOfWeek
{
    Sunday = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 3,
    Thursday = 4,
    Friday = 5,
    Saturday = 6
}
