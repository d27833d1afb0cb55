/*
 * Bit flags for the days of the week, from Sunday as 1 to Saturday as 64, serialized by a custom
 * JSON converter. For example, Monday plus Friday is 2 + 32 = 34.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.Resources
{
    [JsonConverter(typeof(DaysOfWeekFlagConverter))]
    [Flags]
    public enum DaysOfWeek
    {
        None = 0,
        Sunday = 1 << 0,
        Monday = 1 << 1,
        Tuesday = 1 << 2,
        Wednesday = 1 << 3,
        Thursday = 1 << 4,
        Friday = 1 << 5,
        Saturday = 1 << 6
    }
}
