/*
 * Bit-flag days, so sets combine: Monday | Friday is 2 | 32 = 34. JSON passes through
 * DaysOfWeekFlagConverter.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Resources;

namespace Octopus.Core.UpgradeScripts.Helpers;

[Flags]
[JsonConverter(typeof(DaysOfWeekFlagConverter))]
public enum DaysOfWeek
{
    Sunday = 1,
    Monday = 2,
    Tuesday = 4,
    Wednesday = 8,
    Thursday = 16,
    Friday = 32,
    Saturday = 64
}
