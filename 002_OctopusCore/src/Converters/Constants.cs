using System;
using System.Collections.Generic;

namespace Octopus.Core.Converters;

/// <summary>
/// Values shared by the cron converters.
/// </summary>
public static class Constants
{
    /// <summary>
    /// The day-of-week number each day has in a cron expression, Sunday being 0.
    /// </summary>
    public static readonly IReadOnlyDictionary<DayOfWeek, int> CronDays = new Dictionary<DayOfWeek, int>
    {
        { DayOfWeek.Sunday, 0 },
        { DayOfWeek.Monday, 1 },
        { DayOfWeek.Tuesday, 2 },
        { DayOfWeek.Wednesday, 3 },
        { DayOfWeek.Thursday, 4 },
        { DayOfWeek.Friday, 5 },
        { DayOfWeek.Saturday, 6 },
    };
}
