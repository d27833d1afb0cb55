using System;
using NCrontab.Advanced;
using NCrontab.Advanced.Enumerations;
using NCrontab.Advanced.Exceptions;

namespace Octopus.Core.Util;

/// <summary>
/// Parses a cron expression, choosing its format by how many fields it has: five (minute hour day
/// month day-of-week), six (with leading seconds) or seven (with seconds and trailing years).
/// </summary>
public static class CronExpressionParser
{
    public static CrontabSchedule Parse(string cronExpression)
    {
        if (cronExpression == null)
            throw new ArgumentNullException(nameof(cronExpression));

        var fieldCount = cronExpression.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var format = fieldCount switch
        {
            5 => CronStringFormat.Default,
            6 => CronStringFormat.WithSeconds,
            7 => CronStringFormat.WithSecondsAndYears,
            _ => throw new CrontabException($"'{cronExpression}' has {fieldCount} fields; a cron expression has 5, 6 (with seconds) or 7 (with seconds and years).")
        };

        return CrontabSchedule.Parse(cronExpression, format);
    }
}
