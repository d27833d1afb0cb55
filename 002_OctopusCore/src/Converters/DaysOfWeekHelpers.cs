using System;
using System.Collections.Generic;
using Octopus.Core.Resources;

namespace Octopus.Core.Converters;

/// <summary>
/// Turns the DaysOfWeek flags into the day-of-week names of a cron expression, Sunday first, so
/// Monday|Friday gives "MON", "FRI"; no days gives an empty list.
/// </summary>
public static class DaysOfWeekHelpers
{
    static readonly (DaysOfWeek Day, string CronName)[] Days =
    {
        (DaysOfWeek.Sunday, "SUN"),
        (DaysOfWeek.Monday, "MON"),
        (DaysOfWeek.Tuesday, "TUE"),
        (DaysOfWeek.Wednesday, "WED"),
        (DaysOfWeek.Thursday, "THU"),
        (DaysOfWeek.Friday, "FRI"),
        (DaysOfWeek.Saturday, "SAT"),
    };

    public static IReadOnlyList<string> GetDaysFromEnum(DaysOfWeek daysOfWeek)
    {
        var result = new List<string>();
        foreach (var (day, cronName) in Days)
        {
            if (daysOfWeek.HasFlag(day))
                result.Add(cronName);
        }

        return result;
    }
}
